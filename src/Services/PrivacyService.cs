/*
 * Maps a protection-level choice found in a JSON string onto the shared AppSettings.Privacy
 * object. It then pushes the resulting settings into WebView2 controls through
 * AppSettings.ApplyPrivacySettings.
 */
using System;
using System.Collections.Generic;
using Microsoft.Web.WebView2.WinForms;

namespace Project_Veldevex.Services
{
    public class PrivacyService : IPrivacyService
    {
        /// <summary>
        /// Reads AppSettings.Privacy on each access, so it always shows the current shared object.
        /// </summary>
        public PrivacySettings Settings => AppSettings.Privacy;

        public void UpdateFromJson(string json)
        {
            try
            {
                var privacy = AppSettings.Privacy;
                // Matching uses exact substrings instead of JSON parsing, so a space after the
                // colon matches no branch. Standard is checked first. When nothing matches, the
                // settings are left as they were. Any exception, including one from a null json,
                // is swallowed.
                if (json.Contains("\"protectionLevel\":\"Standard\"")) SetStandard(privacy);
                else if (json.Contains("\"protectionLevel\":\"Strict\"")) SetStrict(privacy);
                else if (json.Contains("\"protectionLevel\":\"Custom\"")) SetCustom(json, privacy);

                AppSettings.Privacy = privacy;
            }
            catch (Exception)
            {
            }
        }

        public void ApplyToWebView(WebView2 webView) => AppSettings.ApplyPrivacySettings(webView);

        /// <summary>
        /// Applies the same shared settings to each view in turn.
        /// </summary>
        public void ApplyToAllWebViews(IEnumerable<WebView2> webViews)
        {
            foreach (var wv in webViews)
            {
                ApplyToWebView(wv);
            }
        }

        /// <summary>
        /// Differs from Strict only in leaving BlockTrackingContentAll, BlockKnownFingerprinters
        /// and BlockSuspectedFingerprinters off.
        /// </summary>
        private static void SetStandard(PrivacySettings s)
        {
            s.ProtectionLevel = "Standard";
            s.BlockSocialMediaTrackers = true;
            s.BlockCrossSiteCookies = true;
            s.BlockTrackingContentPrivate = true;
            s.BlockTrackingContentAll = false;
            s.BlockCryptominers = true;
            s.BlockFingerprinters = true;
            s.BlockKnownFingerprinters = false;
            s.BlockSuspectedFingerprinters = false;
            s.TotalCookieProtection = true;
        }

        private static void SetStrict(PrivacySettings s)
        {
            s.ProtectionLevel = "Strict";
            s.BlockSocialMediaTrackers = true;
            s.BlockCrossSiteCookies = true;
            s.BlockTrackingContentPrivate = true;
            s.BlockTrackingContentAll = true;
            s.BlockCryptominers = true;
            s.BlockFingerprinters = true;
            s.BlockKnownFingerprinters = true;
            s.BlockSuspectedFingerprinters = true;
            s.TotalCookieProtection = true;
        }

        /// <summary>
        /// Only the Custom flags change; the Block flags keep the values of the previous level.
        /// Each flag is true only if its key appears with a literal true and no whitespace, so a
        /// missing key turns it off.
        /// </summary>
        private static void SetCustom(string json, PrivacySettings s)
        {
            s.ProtectionLevel = "Custom";
            s.CustomCookiesEnabled = json.Contains("\"customCookiesEnabled\":true");
            s.CustomTrackingContentEnabled = json.Contains("\"customTrackingContentEnabled\":true");
            s.CustomCryptominersEnabled = json.Contains("\"customCryptominersEnabled\":true");
            s.CustomKnownFingerprintersEnabled = json.Contains("\"customKnownFingerprintersEnabled\":true");
            s.CustomSuspectedFingerprintersEnabled = json.Contains("\"customSuspectedFingerprintersEnabled\":true");
        }
    }
}
