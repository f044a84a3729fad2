/*
 * Declares an asynchronous update contract: the check returns a bool, starting an update can be
 * awaited, and events report availability and progress.
 */
using System;
using System.Threading.Tasks;

namespace Project_Veldevex.Services
{
    public interface IUpdateService
    {
        event EventHandler<bool> UpdateAvailableChanged;
        event EventHandler<UpdateProgressEventArgs> ProgressChanged;

        bool UpdateAvailable { get; }
        string AvailableVersion { get; }

        Task<bool> CheckForUpdateAsync();
        Task StartUpdateAsync();
    }
}
