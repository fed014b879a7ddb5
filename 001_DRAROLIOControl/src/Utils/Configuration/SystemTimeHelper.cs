/*
 * Sets the Windows clock through kernel32's SetSystemTime and turns a failure into a
 * Win32Exception that carries the system error code.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace DRAROLIO.Control.Utils.Configuration
{
    public static class SystemTimeHelper
    {
        /// <summary>
        /// SetLastError = true lets Marshal.GetLastWin32Error report why the call failed.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetSystemTime(ref SYSTEMTIME time);

        /// <summary>
        /// Sets the Windows clock; it throws when the user may not change it.
        /// </summary>
        public static void SetTime(DateTime utc)
        {
            // The fields are copied whatever the DateTime's Kind, and SetSystemTime reads them as
            // UTC, so a local time passed in would shift the clock by the local offset.
            var time = new SYSTEMTIME
            {
                wYear = (short)utc.Year,
                wMonth = (short)utc.Month,
                wDayOfWeek = (short)utc.DayOfWeek,
                wDay = (short)utc.Day,
                wHour = (short)utc.Hour,
                wMinute = (short)utc.Minute,
                wSecond = (short)utc.Second,
                wMilliseconds = (short)utc.Millisecond
            };
            if (!SetSystemTime(ref time))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
