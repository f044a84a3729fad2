/*
 * Plain data classes for XML serialization: general browser options, tracking-protection choices
 * and a cache flag. Property initializers supply the defaults, both for a new object and for any
 * element missing from the XML, because the serializer builds the object through its constructor
 * first.
 */
using System;
using System.Xml.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using Timer = System.Windows.Forms.Timer;
using Microsoft.Web.WebView2.Core;

namespace Project_Veldevex
{
    [Serializable]
    public class SettingsData
    {
        public bool AskBeforeClosingMultipleTabs { get; set; } = true;
        public bool UseGpuRendering { get; set; } = true;
        /// <summary>
        /// DownloadPath has no initializer, so it stays null until set.
        /// </summary>
        public string DownloadPath { get; set; }
        public bool OpenPreviousTabs { get; set; }
    }

    [Serializable]
    public class PrivacySettings
    {
        /// <summary>
        /// ProtectionLevel is a free string, and only the value "Custom" is tested here, through
        /// IsCustom.
        /// </summary>
        public string ProtectionLevel { get; set; } = "Standard";

        public bool BlockSocialMediaTrackers { get; set; } = true;
        public bool BlockCrossSiteCookies { get; set; } = true;
        public bool BlockTrackingContentPrivate { get; set; } = true;
        public bool BlockCryptominers { get; set; } = true;
        public bool BlockFingerprinters { get; set; } = true;

        public bool TotalCookieProtection { get; set; } = true;

        public bool CustomCookiesEnabled { get; set; } = true;
        public bool CustomTrackingContentEnabled { get; set; } = true;
        public bool CustomCryptominersEnabled { get; set; } = true;
        public bool CustomKnownFingerprintersEnabled { get; set; } = true;
        public bool CustomSuspectedFingerprintersEnabled { get; set; } = true;

        /// <summary>
        /// Unlike the blocks above, these three default to false.
        /// </summary>
        public bool BlockTrackingContentAll { get; set; }
        public bool BlockKnownFingerprinters { get; set; }
        public bool BlockSuspectedFingerprinters { get; set; }

        /// <summary>
        /// XmlIgnore keeps this computed, read-only flag out of the XML, so it always follows
        /// ProtectionLevel.
        /// </summary>
        [XmlIgnore]
        public bool IsCustom => ProtectionLevel == "Custom";
    }

    [Serializable]
    public class CacheSettings
    {
        public bool ClearOnExit { get; set; }
    }
}
