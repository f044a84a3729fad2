/*
 * Declares a contract for browser tabs held as WebView2Tab objects. It covers creating and closing
 * tabs, exposing the current tab and a read-only list of tabs, and updating favicons. Events
 * report tab and navigation changes. ApplyToAllWebViews takes an action on a WebView2 control, so
 * callers can push one change across controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using Project_Veldevex.Models;

namespace Project_Veldevex.Services
{
    public interface ITabManager
    {
        event EventHandler<WebView2Tab> ActiveTabChanged;
        event EventHandler<WebView2Tab> TabAdded;
        event EventHandler<WebView2Tab> TabRemoved;
        event EventHandler<WebView2Tab> NavigationStarting;
        event EventHandler<WebView2Tab> NavigationCompleted;
        event EventHandler<WebView2Tab> SourceChanged;
        /// <summary>
        /// Carries the WebView2 core arguments rather than a tab, the same type
        /// IDownloadService.HandleDownloadStarting accepts.
        /// </summary>
        event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;

        WebView2Tab CurrentTab { get; }
        IReadOnlyList<WebView2Tab> Tabs { get; }

        /// <summary>
        /// url and isSettingsTab are optional, and the created tab is returned.
        /// </summary>
        WebView2Tab CreateNewTab(string title, string url = null, bool isSettingsTab = false);
        void CloseTab(int index);
        void CloseTab(WebView2Tab tab);
        void CloseCurrentTab();
        void UpdateFavicon(WebView2Tab tab, Image favicon);
        void ApplyToAllWebViews(Action<WebView2> action);
    }
}
