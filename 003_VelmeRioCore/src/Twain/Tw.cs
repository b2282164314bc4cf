/*
 * Holds TWAIN protocol constants and helpers that turn return codes, condition codes and operation
 * triplets into readable names for logs, plus conversion between float and the TWAIN 32-bit
 * fixed-point format. TW_IDENTITY mirrors the native identity record, packed to 2 bytes with
 * 34-byte strings, and formats itself for logging. Dsm finds and loads the TWAIN Data Source
 * Manager, trying candidate DLL paths in order under a lock. It publishes the DSM_Entry export as
 * a delegate in static fields, together with the chosen path and whether it is a new-style
 * manager. If no candidate works, it throws a ScanException.
 */
using System;
using System.Collections.Generic;

namespace VelmeRio.Core.Twain
{
    /// <summary>
    /// Constant names are spelled as in the TWAIN specification, so log output and code use the
    /// same names.
    /// </summary>
    internal static class Tw
    {
        // Data groups
        public const uint DG_CONTROL = 0x0001;
        public const uint DG_IMAGE   = 0x0002;

        // Supported groups for the source identity
        public const uint DF_DSM2 = 0x10000000;
        /// <summary>
        /// Bits of TW_IDENTITY.SupportedGroups; DF_DS2 is the bit ToString tests to mark a TWAIN 2
        /// source.
        /// </summary>
        public const uint DF_APP2 = 0x20000000;
        public const uint DF_DS2  = 0x40000000;

        // Data argument types
        public const ushort DAT_NULL       = 0x0000;
        public const ushort DAT_CAPABILITY = 0x0001;
        public const ushort DAT_EVENT      = 0x0002;
        public const ushort DAT_IDENTITY   = 0x0003;
        public const ushort DAT_PARENT     = 0x0004;
        public const ushort DAT_PENDINGXFERS = 0x0005;
        public const ushort DAT_STATUS     = 0x0008;
        public const ushort DAT_USERINTERFACE = 0x0009;
        public const ushort DAT_CALLBACK2  = 0x0012;
        public const ushort DAT_IMAGEINFO  = 0x0101;
        /// <summary>
        /// Every DAT constant here has a case in DatName; any other value is logged in hex.
        /// </summary>
        public const ushort DAT_IMAGENATIVEXFER = 0x0104;

        // Messages
        public const ushort MSG_NULL        = 0x0000;
        public const ushort MSG_GET         = 0x0001;
        public const ushort MSG_GETCURRENT  = 0x0002;
        public const ushort MSG_GETFIRST    = 0x0004;
        public const ushort MSG_GETNEXT     = 0x0005;
        public const ushort MSG_SET         = 0x0006;
        public const ushort MSG_RESET       = 0x0007;
        /// <summary>
        /// EventName has names for these four messages and MSG_NULL only.
        /// </summary>
        public const ushort MSG_XFERREADY   = 0x0101;
        public const ushort MSG_CLOSEDSREQ  = 0x0102;
        public const ushort MSG_CLOSEDSOK   = 0x0103;
        public const ushort MSG_DEVICEEVENT = 0x0104;
        public const ushort MSG_OPENDSM     = 0x0301;
        public const ushort MSG_CLOSEDSM    = 0x0302;
        public const ushort MSG_OPENDS      = 0x0401;
        public const ushort MSG_CLOSEDS     = 0x0402;
        public const ushort MSG_DISABLEDS   = 0x0501;
        public const ushort MSG_ENABLEDS    = 0x0502;
        public const ushort MSG_PROCESSEVENT= 0x0601;
        public const ushort MSG_ENDXFER     = 0x0701;
        public const ushort MSG_REGISTER_CALLBACK = 0x0902;

        // Return codes
        public const ushort TWRC_SUCCESS    = 0;
        /// <summary>
        /// Return codes 0 to 7 equal their positions in RcNames, which is how Rc turns them into
        /// names.
        /// </summary>
        public const ushort TWRC_FAILURE    = 1;
        public const ushort TWRC_CHECKSTATUS= 2;
        public const ushort TWRC_CANCEL     = 3;
        public const ushort TWRC_DSEVENT    = 4;
        public const ushort TWRC_NOTDSEVENT = 5;
        public const ushort TWRC_XFERDONE   = 6;
        public const ushort TWRC_ENDOFLIST  = 7;

        // Condition codes
        public const ushort TWCC_PAPERJAM         = 20;
        /// <summary>
        /// Each of these equals the index of its name in CcNames, e.g. 20 sits at "PAPERJAM".
        /// </summary>
        public const ushort TWCC_PAPERDOUBLEFEED  = 21;
        public const ushort TWCC_CHECKDEVICEONLINE= 23;
        public const ushort TWCC_NOMEDIA          = 29;

        // Capabilities used
        public const ushort CAP_XFERCOUNT      = 0x0001;
        public const ushort ICAP_PIXELTYPE     = 0x0101;
        public const ushort ICAP_UNITS         = 0x0102;
        public const ushort ICAP_XFERMECH      = 0x0103;
        public const ushort CAP_FEEDERENABLED  = 0x1002;
        public const ushort CAP_FEEDERLOADED   = 0x1003;
        public const ushort CAP_AUTOFEED       = 0x1007;
        public const ushort CAP_INDICATORS     = 0x100B;
        public const ushort CAP_UICONTROLLABLE = 0x100E;
        public const ushort CAP_DUPLEX         = 0x1012;
        public const ushort CAP_DUPLEXENABLED  = 0x1013;
        public const ushort ICAP_XRESOLUTION   = 0x1118;
        public const ushort ICAP_YRESOLUTION   = 0x1119;
        public const ushort ICAP_SUPPORTEDSIZES= 0x1122;

        // Capability container types
        public const ushort TWTY_INT16  = 1;
        public const ushort TWTY_INT32  = 2;
        public const ushort TWTY_UINT16 = 4;
        public const ushort TWTY_UINT32 = 5;
        public const ushort TWTY_BOOL   = 6;
        public const ushort TWTY_FIX32  = 7;
        /// <summary>
        /// Names a container shape, not an item type, so sharing the number 5 with TWTY_UINT32
        /// causes no clash in the places where each is used.
        /// </summary>
        public const ushort TWON_ONEVALUE = 5;

        // Pixel types
        public const ushort TWPT_BW = 0, TWPT_GRAY = 1, TWPT_RGB = 2;
        // Transfer mechanism
        public const ushort TWSX_NATIVE = 0;
        // Units
        public const ushort TWUN_INCHES = 0;
        // Supported sizes
        public const ushort TWSS_NONE = 0, TWSS_A4 = 1, TWSS_USLETTER = 3, TWSS_USLEGAL = 4;

        /// <summary>
        /// Codes 0..11 use RcNames, and any larger value prints as a number: Rc(6) is
        /// "TWRC_XFERDONE" and Rc(20) is "TWRC_20".
        /// </summary>
        public static string Rc(ushort rc)
        {
            return rc < RcNames.Length ? "TWRC_" + RcNames[rc] : "TWRC_" + rc;
        }

        /// <summary>
        /// CcNames has 30 entries, so codes 0..29 get names. Entries 7 and 8 hold their own digits,
        /// so those codes print as "TWCC_7" and "TWCC_8".
        /// </summary>
        public static string Cc(ushort cc)
        {
            return cc < CcNames.Length ? "TWCC_" + CcNames[cc] : "TWCC_" + cc;
        }

        /// <summary>
        /// Any data group other than DG_IMAGE is labelled DG_CONTROL; e.g. (DG_CONTROL,
        /// DAT_IDENTITY, MSG_OPENDS) gives "DG_CONTROL/DAT_IDENTITY/MSG_OPENDS".
        /// </summary>
        public static string Triplet(uint dg, ushort dat, ushort msg)
        {
            string d = DatName(dat);
            string m = MsgName(msg);
            string g = dg == DG_IMAGE ? "DG_IMAGE" : "DG_CONTROL";
            return g + "/" + d + "/" + m;
        }

        public static string EventName(ushort msg)
        {
            switch (msg)
            {
                case MSG_NULL:        return "MSG_NULL";
                case MSG_XFERREADY:   return "MSG_XFERREADY";
                case MSG_CLOSEDSREQ:  return "MSG_CLOSEDSREQ";
                case MSG_CLOSEDSOK:   return "MSG_CLOSEDSOK";
                case MSG_DEVICEEVENT: return "MSG_DEVICEEVENT";
                // Unknown messages are shown as four hex digits, e.g. 0x0200 becomes "MSG_0x0200".
                default: return "MSG_0x" + msg.ToString("X4");
            }
        }

        // TW_FIX32 value to float
        public static float Fix32(int v)
        {
            // The low 16 bits are the signed whole part and the high 16 bits an unsigned fraction
            // in 1/65536 steps; e.g. 0x8000012C gives 300 + 32768/65536 = 300.5.
            return ((short)(v & 0xFFFF)) + ((v >> 16) & 0xFFFF) / 65536f;
        }

        // float to TW_FIX32
        public static uint ToFix32(float f)
        {
            // The cast truncates toward zero. For 300.5f, whole is 300 (0x012C) and the fraction
            // is 0.5*65536 = 32768 (0x8000), giving 0x8000012C, which Fix32 turns back into 300.5.
            int whole = (int)f;
            uint frac = (uint)((f - whole) * 65536f) & 0xFFFF;
            return (frac << 16) | ((uint)whole & 0xFFFF);
        }

        static string DatName(ushort dat)
        {
            switch (dat)
            {
                case DAT_CAPABILITY:  return "DAT_CAPABILITY";
                case DAT_EVENT:       return "DAT_EVENT";
                case DAT_IDENTITY:    return "DAT_IDENTITY";
                case DAT_PARENT:      return "DAT_PARENT";
                case DAT_PENDINGXFERS:return "DAT_PENDINGXFERS";
                case DAT_STATUS:      return "DAT_STATUS";
                case DAT_USERINTERFACE:return "DAT_USERINTERFACE";
                case DAT_CALLBACK2:   return "DAT_CALLBACK2";
                case DAT_IMAGEINFO:   return "DAT_IMAGEINFO";
                case DAT_IMAGENATIVEXFER: return "DAT_IMAGENATIVEXFER";
                default: return "DAT_0x" + dat.ToString("X4");
            }
        }

        /// <summary>
        /// There is no case for MSG_NULL here, so 0 prints as "MSG_0x0000" in a triplet.
        /// </summary>
        static string MsgName(ushort msg)
        {
            switch (msg)
            {
                case MSG_GET:     return "MSG_GET";
                case MSG_GETCURRENT: return "MSG_GETCURRENT";
                case MSG_GETFIRST: return "MSG_GETFIRST";
                case MSG_GETNEXT: return "MSG_GETNEXT";
                case MSG_SET:     return "MSG_SET";
                case MSG_RESET:   return "MSG_RESET";
                case MSG_OPENDSM: return "MSG_OPENDSM";
                case MSG_CLOSEDSM:return "MSG_CLOSEDSM";
                case MSG_OPENDS:  return "MSG_OPENDS";
                case MSG_CLOSEDS: return "MSG_CLOSEDS";
                case MSG_ENABLEDS:return "MSG_ENABLEDS";
                case MSG_DISABLEDS:return "MSG_DISABLEDS";
                case MSG_PROCESSEVENT:return "MSG_PROCESSEVENT";
                case MSG_ENDXFER: return "MSG_ENDXFER";
                case MSG_REGISTER_CALLBACK: return "MSG_REGISTER_CALLBACK";
                default: return "MSG_0x" + msg.ToString("X4");
            }
        }

        /// <summary>
        /// Names for codes 8..11 go beyond TWRC_ENDOFLIST and have no constant in Tw.
        /// </summary>
        static readonly string[] RcNames = { "SUCCESS", "FAILURE", "CHECKSTATUS", "CANCEL", "DSEVENT", "NOTDSEVENT", "XFERDONE", "ENDOFLIST",
            "INFONOTSUPPORTED", "DATANOTAVAILABLE", "BUSY", "SCANNERLOCKED" };

        static readonly string[] CcNames = {
            "SUCCESS", "BUMMER", "LOWMEMORY", "NODS", "MAXCONNECTIONS", "OPERATIONERROR", "BADCAP", "7", "8", "BADPROTOCOL",
            "BADVALUE", "SEQERROR", "BADDEST", "CAPUNSUPPORTED", "CAPBADOPERATION", "CAPSEQERROR", "DENIED", "FILEEXISTS",
            "FILENOTFOUND", "NOTEMPTY", "PAPERJAM", "PAPERDOUBLEFEED", "FILEWRITEERROR", "CHECKDEVICEONLINE", "INTERLOCK",
            "DAMAGEDCORNER", "FOCUSERROR", "DOCTOOLIGHT", "DOCTOODARK", "NOMEDIA" };
    }

    // 34 is the fixed TWAIN string size.
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 2)]
    internal struct TW_IDENTITY
    {
        /// <summary>
        /// Pack = 2 keeps fields on 2-byte boundaries. With the struct's default ANSI character
        /// set, each ByValTStr string takes 34 bytes including its terminating zero, so at most 33
        /// characters are kept.
        /// </summary>
        public uint Id;
        public TW_VERSION Version;
        public ushort ProtocolMajor;
        public ushort ProtocolMinor;
        public uint SupportedGroups;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 34)]
        public string Manufacturer;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 34)]
        public string ProductFamily;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 34)]
        public string ProductName;

        public override string ToString()
        {
            // Groups print as 8 hex digits, and " (TWAIN 2 source)" is added only when the DF_DS2
            // bit is set.
            return string.Format("'{0}' by {1} / {2} | version {3}.{4} '{5}' | protocol {6}.{7} | groups 0x{8:X8}{9}",
                ProductName, Manufacturer, ProductFamily, Version.MajorNum, Version.MinorNum, Version.Info,
                ProtocolMajor, ProtocolMinor, SupportedGroups, (SupportedGroups & Tw.DF_DS2) != 0 ? " (TWAIN 2 source)" : "");
        }
    }

    internal static class Dsm
    {
        /// <summary>
        /// Serialises Load, so two threads cannot both search for and bind the manager.
        /// </summary>
        static readonly object Sync = new object();
        /// <summary>
        /// Null until Load succeeds; Path and IsNew are set together with it. Once Entry is set,
        /// Load returns at once.
        /// </summary>
        public static DsmEntryProc Entry;
        public static string Path;
        public static bool IsNew;

        // Try TWAINDSM.dll (next to the program, then in the system folder) first;
        // in a 32-bit process fall back to the legacy twain_32.dll.
        public static void Load()
        {
            lock (Sync)
            {
                if (Entry != null) return;
                var candidates = new List<string>();
                candidates.Add(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TWAINDSM.dll"));
                candidates.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "TWAINDSM.dll"));
                // A 64-bit process never tries twain_32.dll, so only TWAINDSM.dll can serve it.
                if (!Environment.Is64BitProcess)
                    candidates.Add(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "twain_32.dll"));
                foreach (var p in candidates)
                {
                    if (!System.IO.File.Exists(p)) { Log.D("twain", "DSM candidate missing: " + p); continue; }
                    IntPtr h = Native.LoadLibrary(p);
                    if (h == IntPtr.Zero) { Log.W("twain", "LoadLibrary failed for " + p + " (error " + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")"); continue; }
                    IntPtr f = Native.GetProcAddress(h, "DSM_Entry");
                    // A library without DSM_Entry is freed before moving on. A library that is
                    // chosen is never freed, so the code behind Entry stays loaded.
                    if (f == IntPtr.Zero) { Log.W("twain", "no DSM_Entry export in " + p); Native.FreeLibrary(h); continue; }
                    Entry = (DsmEntryProc)System.Runtime.InteropServices.Marshal.GetDelegateForFunctionPointer(f, typeof(DsmEntryProc));
                    Path = p;
                    // False only when the legacy twain_32.dll was chosen.
                    IsNew = !p.EndsWith("twain_32.dll", StringComparison.OrdinalIgnoreCase);
                    Log.I("twain", "DSM loaded: " + p + " version " + System.Diagnostics.FileVersionInfo.GetVersionInfo(p).FileVersion
                        + (IsNew ? "" : " (legacy TWAIN 1.x DSM)") + " | " + (Environment.Is64BitProcess ? "64" : "32") + "-bit process sees only "
                        + (Environment.Is64BitProcess ? "64" : "32") + "-bit TWAIN drivers");
                    return;
                }
                // Reached only when every candidate was missing, failed to load or lacked
                // DSM_Entry. Entry stays null, so a later Load searches again.
                throw new ScanException(ScanErrorKind.NotSupported, "no TWAIN Data Source Manager found (TWAINDSM.dll)", null);
            }
        }
    }
}
