/*
 * Win32 and TWAIN interop declarations. They cover kernel32 imports for loading a library and
 * looking up an exported function at runtime, global-memory handle functions for data passed by
 * handle, and TWAIN structures in their native layouts. The DsmEntryProc delegate type gives the
 * signature used for calls into the data source manager.
 */
using System;
using System.Runtime.InteropServices;

#pragma warning disable 0649

namespace VelmeRio.Core.Twain {
    internal static class Native {
        /// <summary>
        /// GHND equals GMEM_MOVEABLE | GMEM_ZEROINIT, 0x2 | 0x40 = 0x42: a movable, zero-filled
        /// block whose pointer is obtained with GlobalLock.
        /// </summary>
        public const uint GHND = 0x0042;
        public const uint GMEM_MOVEABLE = 0x2;
        public const uint GMEM_ZEROINIT = 0x40;
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr LoadLibrary(string path);
        /// <summary>
        /// ExactSpelling with Ansi looks up the export name exactly as given, with no A or W suffix
        /// added.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        public static extern IntPtr GetProcAddress(IntPtr h, string name);
        [DllImport("kernel32")] public static extern bool FreeLibrary(IntPtr h);
        [DllImport("kernel32.dll")] public static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
        [DllImport("kernel32.dll")] public static extern IntPtr GlobalLock(IntPtr h);
        [DllImport("kernel32.dll")] public static extern bool GlobalUnlock(IntPtr h);
        [DllImport("kernel32.dll")] public static extern IntPtr GlobalFree(IntPtr h);
        [DllImport("kernel32.dll")] public static extern UIntPtr GlobalSize(IntPtr h);
    }

    /// <summary>
    /// Pack = 2 matches the 2-byte packing the TWAIN header uses on Windows, so field offsets line
    /// up with native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)] internal struct TW_VERSION {
        public ushort MajorNum, MinorNum, Language, Country;
        /// <summary>
        /// Info is a fixed 34-byte inline string, stored as ANSI because the struct keeps the
        /// default CharSet.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)] public string Info;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 2)] internal struct TW_USERINTERFACE {
        public ushort ShowUI, ModalUI; public IntPtr hParent;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 2)] internal struct TW_STATUS {
        public ushort ConditionCode, Data;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 2)] internal struct TW_CAPABILITY {
        public ushort Cap, ConType; public IntPtr hContainer;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 2)] internal struct TW_ONEVALUE {
        /// <summary>
        /// Item holds the value in 32 bits, and ItemType names its actual type.
        /// </summary>
        public ushort ItemType; public uint Item;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 2)] internal struct TW_EVENT {
        public IntPtr pEvent; public ushort TWMessage;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 2)] internal struct TW_IMAGEINFO {
        public int XResolution, YResolution, ImageWidth, ImageLength;
        public short SamplesPerPixel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public short[] BitsPerSample;
        public short BitsPerPixel;
        public ushort Planar;
        public short PixelType;
        public ushort Compression;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 2)] internal struct TW_CALLBACK2 {
        public IntPtr CallBackProc;
        public UIntPtr RefCon;
        public short Message;
    }
    [StructLayout(LayoutKind.Sequential, Pack = 2)] internal struct TW_PENDINGXFERS {
        public ushort Count; public uint EOJ;
    }

    /// <summary>
    /// No Pack is given, so this is the standard 40-byte DIB header with natural alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] internal struct BITMAPINFOHEADER {
        public uint biSize;
        public int biWidth, biHeight;
        public ushort biPlanes, biBitCount;
        public uint biCompression, biSizeImage;
        public int biXPelsPerMeter, biYPelsPerMeter;
        public uint biClrUsed, biClrImportant;
    }

    /// <summary>
    /// Mirrors the Win32 MSG structure field by field.
    /// </summary>
    internal struct WINMSG {
        public IntPtr hwnd; public uint message; public IntPtr wParam, lParam;
        public uint time; public int x, y;
    }

    /// <summary>
    /// Winapi selects the platform default convention, which is stdcall on 32-bit Windows.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    internal delegate ushort DsmEntryProc(IntPtr pOrigin, IntPtr pDest, uint dg, ushort dat, ushort msg, IntPtr pData);
}
