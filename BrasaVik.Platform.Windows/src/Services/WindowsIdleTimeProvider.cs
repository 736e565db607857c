/*
 * Measures how long there has been no user input by subtracting the tick of the last input, read
 * from user32, from the current tick count. A failed call reports zero idle time.
 */
using System;
using System.Runtime.InteropServices;
using BrasaVik.Abstractions.SystemIntegration;

namespace BrasaVik.Platform.Windows.Services
{
    public class WindowsIdleTimeProvider : IIdleTimeProvider
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        public TimeSpan GetIdleTime()
        {
            // cbSize must hold the struct size before the call.
            var lii = new LASTINPUTINFO
            {
                cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO))
            };

            if (!GetLastInputInfo(ref lii))
            {
                return TimeSpan.Zero;
            }

            uint lastInputTick = lii.dwTime;
            uint currentTick = (uint)Environment.TickCount;

            // Unsigned subtraction survives tick wraparound: a current tick of 5 and a last tick
            // of 4294967290 give 11 ms.
            return TimeSpan.FromMilliseconds(unchecked((uint)(currentTick - lastInputTick)));
        }
    }
}
