/*
 * Quartz job that does nothing and completes immediately.
 */
using Quartz;

namespace DRAROLIO.Control.Jobs
{
    public class PingJob : IJob
    {
        public System.Threading.Tasks.Task Execute(IJobExecutionContext context)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }
}
