// Stand-in for Hangfire.Server.PerformContext: the context a background job runs in, reduced to
// the writer that Hangfire.Console's lines go to.
using System;
using System.IO;

namespace Hangfire.Server
{
    public class PerformContext
    {
        public PerformContext() : this(null)
        {
        }

        public PerformContext(TextWriter output)
        {
            Output = output ?? System.Console.Out;
        }

        /// <summary>Where the job's console lines are written.</summary>
        public TextWriter Output { get; }
    }
}
