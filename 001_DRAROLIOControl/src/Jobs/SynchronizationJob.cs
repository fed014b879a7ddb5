using Quartz;
using SQLite.Net.Async;
using NLog;
using DRAROLIO.Control.Services;
using DRAROLIO.Control.Models;
using DRAROLIO.Control.Models.Personalizaciones;
using DRAROLIO.Control.Models.Dtos;

namespace DRAROLIO.Control.Jobs
{
    public class SynchronizationJob : IJob
    {
        public void Execute(IJobExecutionContext context)
        {
            try
            {
                // Runs only with an auth token and when no sync is in progress. Failures from Sync
                // are discarded here without logging.
                if (App.RestHandler.AuthToken != null && !ServicioSincronizacion.IsSyncing)
                    Core.AsyncHelpers.RunSync(() => ServicioSincronizacion.Sync());
            }
            catch { }
        }
    }
}
