/*
 * Quartz job that pushes logs only when an auth token exists and no log sync is running. It blocks
 * until the sync ends, swallows every exception and always reports completion.
 */
using DRAROLIO.Control.Models;
using DRAROLIO.Control.Services;
using Quartz;

namespace DRAROLIO.Control.Jobs
{
    public class SendLogsJob : IJob
    {
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            try
            {
                if (App.RestHandler.AuthToken != null && !ServicioSincronizacion.IsSyncingLogs)
                    Core.AsyncHelpers.RunSync(() => ServicioSincronizacion.SyncLogs());
            }
            catch { }
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
