using Quartz;

namespace DRAROLIO.Control.Jobs
{
    public class PingJob : IJob
    {
        /// <summary>
        /// The body is empty, so each scheduled run has no effect.
        /// </summary>
        public void Execute(IJobExecutionContext context)
        {
        }
    }
}
