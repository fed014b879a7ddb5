/*
 * Declares a sequential-layout struct of eight 16-bit fields, shaped like the Win32 SYSTEMTIME
 * structure for native interop, and the enum of the two operating modes.
 */
using System.Runtime.InteropServices;

namespace DRAROLIO.Control.Utils.Configuration
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        public short wYear;
        public short wMonth;
        public short wDayOfWeek;
        public short wDay;
        public short wHour;
        public short wMinute;
        public short wSecond;
        public short wMilliseconds;
    }

    /// <summary>
    /// App.TipoDRAROLIO selects which flow QueryModeInfo runs.
    /// </summary>
    public enum TipoQ10Control {
        Acceso = 1,
        Servicios = 2
    }
}
