using System;
using System.Runtime.InteropServices;

namespace VelmeRio.Core.Twain
{
    // ---- structures (default TWAIN layout, little-endian, x86) ----

    [StructLayout(LayoutKind.Sequential)]
    internal struct TW_VERSION
    {
        public ushort MajorNum;
        public ushort MinorNum;
        public ushort Language;
        public ushort Country;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        public string Info;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct TW_IDENTITY
    {
        public uint Id;
        public TW_VERSION Version;
        public ushort ProtocolMajor;
        public ushort ProtocolMinor;
        public uint SupportedGroups;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        public string Manufacturer;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        public string ProductFamily;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 34)]
        public string ProductName;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TW_STATUS
    {
        public ushort ConditionCode;
        public ushort reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TW_CAPABILITY
    {
        public ushort Cap;
        public ushort ConType;
        public IntPtr hContainer;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TW_ONEVALUE
    {
        public ushort ItemType;
        public uint Item;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TW_IMAGEINFO
    {
        public uint XResolution;               // TW_FIX32
        public uint YResolution;
        public int ImageWidth;
        public int ImageLength;
        public short SamplesPerPixel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public short[] BitsPerSample;
        public short BitsPerPixel;
        public ushort Planar;
        public short PixelType;
        public ushort Compression;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TW_USERINTERFACE
    {
        public ushort ShowUI;                  // short, any non-zero value is TRUE
        public ushort ModalUI;
        public IntPtr hParent;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TW_EVENT
    {
        public IntPtr pEvent;
        public ushort TWMessage;
    }

    // Passed to the source as the data of DAT_CALLBACK2 / MSG_REGISTER_CALLBACK.
    [StructLayout(LayoutKind.Sequential)]
    internal struct TW_CALLBACK2
    {
        public IntPtr CallBackProc;
        public IntPtr RefCon;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TW_PENDINGXFERS
    {
        public ushort Count;
        public uint EOJ;
    }

    // Win32 MSG, as a source expects it behind TW_EVENT.pEvent for
    // DAT_EVENT/MSG_PROCESSEVENT.
    [StructLayout(LayoutKind.Sequential)]
    internal struct WINMSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int pt_x;
        public int pt_y;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }
    // -------------------------------------------------------- native calls

    internal static class Native
    {
        public const uint GMEM_MOVEABLE = 0x2;
        public const uint GMEM_ZEROINIT = 0x40;

        [DllImport("kernel32")] public static extern IntPtr GlobalLock(IntPtr h);
        [DllImport("kernel32")] public static extern bool GlobalUnlock(IntPtr h);
        [DllImport("kernel32")] public static extern IntPtr GlobalFree(IntPtr h);
        [DllImport("kernel32")] public static extern uint GlobalFlags(IntPtr h);
        [DllImport("kernel32")] public static extern UIntPtr GlobalSize(IntPtr h);
        [DllImport("kernel32")] public static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
    }
}
