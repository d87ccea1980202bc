using System;
using System.Runtime.InteropServices;

namespace AIOAIONet
{
    /// <summary>
    /// The Win32 OVERLAPPED structure that PIO_DMAPiongIn and GetOverlappedResult share.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OVERLAPPED
    {
        public IntPtr Internal;
        public IntPtr InternalHigh;
        public UInt32 Offset;
        public UInt32 OffsetHigh;
        public IntPtr hEvent;
    }
}
