using System;
using System.Threading.Tasks;

namespace DRAROLIO.Core
{
    /// <summary>
    /// Runs an async method to its end from synchronous code, on the thread pool so that the
    /// caller's synchronization context cannot deadlock it.
    /// </summary>
    public static class AsyncHelpers
    {
        public static void RunSync(Func<Task> task)
        {
            Task.Run(task).GetAwaiter().GetResult();
        }

        public static T RunSync<T>(Func<Task<T>> task)
        {
            return Task.Run(task).GetAwaiter().GetResult();
        }
    }
}
