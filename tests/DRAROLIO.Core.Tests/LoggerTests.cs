/*
 * Points the logger at a temporary folder with level Warn, writes one entry at each of four
 * levels, and reads the day's file named log-yyyyMMdd.txt. Entries below the level are dropped
 * unless the call forces them, and an error entry also carries the exception type and message. The
 * finally block restores default settings so the shared Logger.Instance stops writing to the
 * deleted folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DRAROLIO.Core.Logging;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void Logger_WritesTheDailyFileFromTheLevelUpOrWhenForced()
        {
            var folder = Path.Combine(Path.GetTempPath(), "drarolio-logs-" + Guid.NewGuid().ToString("N"));
            try
            {
                TestSettings.Apply(new Dictionary<string, string> { ["Logging.Path"] = folder, ["Logging.Level"] = "Warn" });

                Logger.Instance.Info("below the level", "TESTS");
                // The third argument forces a Debug entry past the Warn level.
                Logger.Instance.Debug("forced entry", "TESTS", true);
                Logger.Instance.Warn("warning entry", "TESTS");
                // The exception is written after the message, which is why its type and text
                // appear in the file.
                Logger.Instance.Error(new InvalidOperationException("boom"), "TESTS", "error entry");

                var text = File.ReadAllText(Path.Combine(folder, "log-" + DateTime.Now.ToString("yyyyMMdd") + ".txt"));
                Assert.DoesNotContain("below the level", text);
                Assert.Contains("[Debug] TESTS: forced entry", text);
                Assert.Contains("[Warning] TESTS: warning entry", text);
                Assert.Contains("[Error] TESTS: error entry", text);
                Assert.Contains("System.InvalidOperationException: boom", text);
            }
            finally
            {
                TestSettings.Apply();
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }
    }
}
