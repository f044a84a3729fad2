/*
 * Parses and orders version strings of the form "<year>h<half> build <n>", for example "2024h2
 * build 15", exposing the three numbers. Versions compare year first, then half, then build.
 * Equality, hashing and the comparison operators all derive from CompareTo, and ToString writes
 * the same format back, so a parsed version round-trips.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Project_Veldevex.Models
{
    public sealed class BrowserVersion : IComparable<BrowserVersion>, IEquatable<BrowserVersion>
    {
        private static readonly char[] Separator = new[] { ' ' };

        public int Year { get; }
        public int Half { get; }
        public int Build { get; }

        // Constructor to parse version string
        public BrowserVersion(string versionString)
        {
            // Splitting on spaces with empty entries removed lets "2024h2  build 15" with doubled
            // spaces still give three parts. Any other part count is rejected, as is a first part
            // without 'h' or a middle word other than lowercase "build".
            var parts = versionString.Split(Separator, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3 || !parts[0].Contains('h') || parts[1] != "build")
            {
                throw new FormatException($"Invalid version format: {versionString}");
            }

            string firstPart = parts[0];
            if (!int.TryParse(parts[2], out int build))
            {
                throw new FormatException("Invalid build number");
            }

            // IndexOf finds the first 'h', so "2024h2" gives year "2024" and half "2". A trailing
            // 'h' such as "2024h" fails here, and a leading one leaves an empty year that TryParse
            // rejects.
            int hIndex = firstPart.IndexOf('h');
            if (hIndex < 0 || hIndex == firstPart.Length - 1)
            {
                throw new FormatException("Missing half indicator");
            }

            if (!int.TryParse(firstPart.Substring(0, hIndex), out int year))
            {
                throw new FormatException("Invalid year");
            }

            if (!int.TryParse(firstPart.Substring(hIndex + 1), out int half))
            {
                throw new FormatException("Invalid half");
            }

            Year = year;
            Half = half;
            Build = build;

            // The range check comes after the properties are set, but the exception means no
            // instance is returned, so "2024h3 build 1" never produces a version.
            if (Half != 1 && Half != 2)
            {
                throw new FormatException("Half must be 1 or 2");
            }
        }

        // IComparable: compares this to another version
        public int CompareTo(BrowserVersion other)
        {
            // A null other sorts below any version.
            if (other == null) return 1;
            if (Year != other.Year) return Year.CompareTo(other.Year);
            if (Half != other.Half) return Half.CompareTo(other.Half);
            return Build.CompareTo(other.Build);
        }

        // IEquatable
        public bool Equals(BrowserVersion other)
        {
            if (other is null) return false;
            return CompareTo(other) == 0;
        }

        public override bool Equals(object obj) => Equals(obj as BrowserVersion);

        public override int GetHashCode()
        {
            unchecked
            {
                // Combines the same three fields CompareTo uses, so versions that are Equal hash
                // alike; unchecked lets the multiplication wrap instead of throwing.
                int hash = 17;
                hash = hash * 23 + Year;
                hash = hash * 23 + Half;
                hash = hash * 23 + Build;
                return hash;
            }
        }

        public static bool operator <(BrowserVersion left, BrowserVersion right) => left.CompareTo(right) < 0;
        public static bool operator >(BrowserVersion left, BrowserVersion right) => left.CompareTo(right) > 0;
        public static bool operator <=(BrowserVersion left, BrowserVersion right) => left.CompareTo(right) <= 0;
        public static bool operator >=(BrowserVersion left, BrowserVersion right) => left.CompareTo(right) >= 0;
        public static bool operator ==(BrowserVersion left, BrowserVersion right) => EqualityComparer<BrowserVersion>.Default.Equals(left, right);
        public static bool operator !=(BrowserVersion left, BrowserVersion right) => !(left == right);

        public override string ToString()
        {
            return $"{Year}h{Half} build {Build}";
        }
    }
}
