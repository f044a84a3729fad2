/*
 * Declares a privacy contract that holds PrivacySettings, updates them from a JSON string, and
 * applies them to one WebView2 control or a sequence of them.
 */
using System.Collections.Generic;
using Microsoft.Web.WebView2.WinForms;
using Project_Veldevex.Models;

namespace Project_Veldevex.Services
{
    public interface IPrivacyService
    {
        PrivacySettings Settings { get; }
        void UpdateFromJson(string json);
        void ApplyToWebView(WebView2 webView);
        void ApplyToAllWebViews(IEnumerable<WebView2> webViews);
    }
}
