// Stand-in for Hangfire.Console: writes a job's console lines to its PerformContext's writer.
using Hangfire.Server;

namespace Hangfire.Console
{
    public enum ConsoleTextColor
    {
        Black, DarkBlue, DarkGreen, DarkCyan, DarkRed, DarkMagenta, DarkYellow, Gray,
        DarkGray, Blue, Green, Cyan, Red, Magenta, Yellow, White
    }

    public static class ConsoleExtensions
    {
        public static void WriteLine(this PerformContext context, string value)
        {
            context.Output.WriteLine(value);
        }

        public static void WriteLine(this PerformContext context, ConsoleTextColor color, string value)
        {
            // Hangfire.Console shows a colored line in the job's console; this stub writes the
            // color's name in brackets before the text instead.
            context.Output.WriteLine($"[{color}] {value}");
        }
    }
}
