using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DRAROLIO.Core
{
    /// <summary>
    /// Runs an async method to its end from synchronous code. The method and its continuations
    /// run on the calling thread, pumped here until the task ends: a UI thread keeps owning the
    /// controls the method touches, and its blocked dispatcher is never waited on.
    /// </summary>
    public static class AsyncHelpers
    {
        public static void RunSync(Func<Task> task)
        {
            RunSync<object>(async () =>
            {
                await task();
                return null;
            });
        }

        public static T RunSync<T>(Func<Task<T>> task)
        {
            var previous = SynchronizationContext.Current;
            var context = new ExclusiveSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            try
            {
                var running = task();
                running.ContinueWith(_ => context.Complete(), TaskScheduler.Default);
                context.Run();
                return running.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Queues what the awaited code posts and runs it on the thread that calls Run.
        /// </summary>
        private class ExclusiveSynchronizationContext : SynchronizationContext
        {
            private readonly BlockingCollection<KeyValuePair<SendOrPostCallback, object>> queue =
                new BlockingCollection<KeyValuePair<SendOrPostCallback, object>>();

            public override void Post(SendOrPostCallback d, object state)
            {
                queue.Add(new KeyValuePair<SendOrPostCallback, object>(d, state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                throw new NotSupportedException("Send is not supported while running synchronously.");
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            public void Complete()
            {
                queue.CompleteAdding();
            }

            public void Run()
            {
                foreach (var item in queue.GetConsumingEnumerable())
                {
                    item.Key(item.Value);
                }
            }
        }
    }
}
