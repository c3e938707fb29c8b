using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Core.Shared.Interfaces.Generics;

namespace Core.Shared.Utilities.Native
{
    /// <summary>
    /// Native user32 and kernel32 calls used by the library.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// user32 keybd_event: synthesizes a key stroke (here a null one, before
        /// SetForegroundWindow).
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "keybd_event")]
        public static extern void SimulateKeyboardEvent(byte bVk, byte bScan, uint dwFlags, IntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceEx", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GetDiskFreeSpaceExNative(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

        /// <summary>
        /// Space on the volume that holds path: the bytes free to the calling user (Item1), the
        /// volume size and all free bytes. On failure the result carries the native error code and
        /// its text.
        /// </summary>
        public static Result<(ulong freeBytesAvailable, ulong totalNumberOfBytes, ulong totalNumberOfFreeBytes)> GetDiskFreeSpaceEx(string path)
        {
            if (GetDiskFreeSpaceExNative(path, out var freeBytesAvailable, out var totalNumberOfBytes, out var totalNumberOfFreeBytes))
                return Result.OK((freeBytesAvailable, totalNumberOfBytes, totalNumberOfFreeBytes));

            var error = Marshal.GetLastWin32Error();
            return Result.Failed($"GetDiskFreeSpaceEx({path}) failed with error {error}: {new Win32Exception(error).Message}");
        }
    }
}
