/*
 * Declares a history contract that records page visits and search queries, with searches read back
 * up to a requested count.
 */
using System.Collections.Generic;
using Project_Veldevex.Models;

namespace Project_Veldevex.Services
{
    public interface IHistoryService
    {
        List<VisitEntry> GetVisits();
        List<SearchEntry> GetRecentSearches(int count);
        void AddVisit(string url, string title);
        void AddSearch(string query);
    }
}
