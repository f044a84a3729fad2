/*
 * Declares browser-style navigation: loading a URL or search query, moving back and forward,
 * reloading, stopping, and reporting whether each direction is possible.
 */
namespace Project_Veldevex.Services
{
    public interface INavigationService
    {
        void Navigate(string url);
        void NavigateSearch(string query);
        void GoBack();
        void GoForward();
        void Refresh();
        void Stop();
        
        bool CanGoBack { get; }
        bool CanGoForward { get; }
    }
}
