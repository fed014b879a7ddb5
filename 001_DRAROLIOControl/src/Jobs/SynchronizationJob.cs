/*
 * Quartz job that runs the full synchronization only with an auth token and when no sync is
 * already in progress. It waits synchronously for the sync and ignores any exception, so a failed
 * run leaves no trace for Quartz.
 */
using Quartz;
using SQLite.Net.Async;
using NLog;
using DRAROLIO.Control.Services;
using DRAROLIO.Control.Models;
using DRAROLIO.Control.Models.Personalizaciones;

namespace DRAROLIO.Control.Jobs
{
    public class SynchronizationJob : IJob
    {
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                if (App.RestHandler.AuthToken != null && !ServicioSincronizacion.IsSyncing)
                    Core.AsyncHelpers.RunSync(() => ServicioSincronizacion.Sync());
            }
            catch { }
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
