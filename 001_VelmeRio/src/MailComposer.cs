/*
 * Tries three ways in turn to put the PDF in front of the user as a new mail attachment, stopping
 * at the first that reports success. Compose catches each attempt's exception, logs it and moves
 * on, so a missing mapi32.dll or an absent Outlook only passes control to the next way. The Simple
 * MAPI path marshals its file descriptor into unmanaged memory by hand and frees it afterwards.
 * The Outlook path drives the COM object by late binding. The last path writes a MIME file next to
 * the PDF and opens it through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using VelmeRio.Core;

namespace VelmeRio
{
    /// <summary>Opens a new e-mail with the PDF attached, in the first way that works: the Simple MAPI
    /// send dialog, Outlook automation, or an unsent .eml draft beside the PDF handed to the system's
    /// mail program.</summary>
    internal static class MailComposer
    {
        /// <summary>How the mail was prepared. Eml: the draft file was written (and handed to the
        /// mail program, which may or may not have opened it); None: nothing worked.</summary>
        public enum Method { None, Mapi, OutlookComplete, Eml }

        /// <summary>
        /// owner is the window handle that MAPI uses as the dialog's parent.
        /// </summary>
        public static Method Compose(string pdfPath, string subject, IntPtr owner)
        {
            try { if (Mapi(pdfPath, subject, owner)) return Method.Mapi; }
            catch (Exception ex) { Log.W("mail", "Simple MAPI: " + ex.GetType().Name + ": " + ex.Message); }
            // Reached when Mapi returned false or threw.
            try { if (Outlook(pdfPath, subject)) return Method.OutlookComplete; }
            catch (Exception ex) { Log.W("mail", "Outlook: " + ex.GetType().Name + ": " + ex.Message); }
            // Eml throws only if the draft itself cannot be built or written. A failure to open
            // the draft is handled inside Eml, so it still counts as Method.Eml.
            try { Eml(pdfPath, subject); return Method.Eml; }
            catch (Exception ex) { Log.W("mail", ".eml draft: " + ex.GetType().Name + ": " + ex.Message); }
            // Reached for example when the PDF cannot be read for the draft.
            return Method.None;
        }

        // ------------------------------------------------------------------ Simple MAPI

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            /// <summary>
            /// Field order and types follow the Simple MAPI MapiMessage structure field for field.
            /// Reordering or retyping them corrupts what MAPISendMail reads.
            /// </summary>
            public int reserved;
            public string subject;
            public string noteText;
            public string messageType;
            public string dateReceived;
            public string conversationID;
            public int flags;
            public IntPtr originator;
            /// <summary>
            /// No recipients are given, so the user fills them in within the dialog.
            /// </summary>
            public int recipCount;
            public IntPtr recips;
            public int fileCount;
            public IntPtr files;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiFileDesc
        {
            public int reserved;
            public int flags;
            /// <summary>
            /// -1 tells MAPI not to place the attachment inside the body text.
            /// </summary>
            public int position = -1;
            public string path;
            public string name;
            /// <summary>
            /// Zero leaves the file type unspecified.
            /// </summary>
            public IntPtr type;
        }

        [DllImport("mapi32.dll", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr session, IntPtr uiParam, MapiMessage message, int flags, int reserved);

        /// <summary>
        /// MAPI_LOGON_UI lets MAPI ask for a logon if needed. MAPI_DIALOG shows the compose window
        /// instead of sending at once.
        /// </summary>
        const int MAPI_LOGON_UI = 0x1, MAPI_DIALOG = 0x8, SUCCESS_SUCCESS = 0, MAPI_USER_ABORT = 1;

        static bool Mapi(string pdfPath, string subject, IntPtr owner)
        {
            MapiFileDesc file = new MapiFileDesc { path = pdfPath, name = Path.GetFileName(pdfPath) };
            // The one descriptor is copied into unmanaged memory because MapiMessage refers to its
            // file array only through an IntPtr.
            IntPtr files = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MapiFileDesc)));
            try
            {
                // false means there is no earlier content in the fresh block to destroy first.
                Marshal.StructureToPtr(file, files, false);
                MapiMessage msg = new MapiMessage { subject = subject, noteText = "", fileCount = 1, files = files };
                // No session is passed, so MAPI opens one just for this call.
                int rc = MAPISendMail(IntPtr.Zero, owner, msg, MAPI_LOGON_UI | MAPI_DIALOG, 0);
                // The dialog was shown either way when the user closes it without sending.
                if (rc == SUCCESS_SUCCESS || rc == MAPI_USER_ABORT) { Log.I("mail", "Simple MAPI dialog " + (rc == 0 ? "done" : "closed by the user")); return true; }
                // Any other return code makes Compose try Outlook next.
                Log.W("mail", "Simple MAPI: MAPISendMail returned " + rc);
                return false;
            }
            finally
            {
                // DestroyStructure frees the ANSI copies of path and name that StructureToPtr
                // allocated. FreeHGlobal then frees the block itself.
                Marshal.DestroyStructure(files, typeof(MapiFileDesc));
                Marshal.FreeHGlobal(files);
            }
        }

        // ------------------------------------------------------------------ Outlook

        static bool Outlook(string pdfPath, string subject)
        {
            // Null means no Outlook ProgID is registered on this machine.
            Type t = Type.GetTypeFromProgID("Outlook.Application");
            if (t == null) { Log.W("mail", "Outlook: not installed"); return false; }
            object app = Activator.CreateInstance(t);
            // CreateItem(olMailItem = 0)
            object mail = app.GetType().InvokeMember("CreateItem", BindingFlags.InvokeMethod, null, app, new object[] { 0 });
            // These late-bound calls go through IDispatch, so no Outlook interop assembly is
            // referenced.
            mail.GetType().InvokeMember("Subject", BindingFlags.SetProperty, null, mail, new object[] { subject });
            object att = mail.GetType().InvokeMember("Attachments", BindingFlags.GetProperty, null, mail, null);
            att.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, att, new object[] { pdfPath });
            // Display(false) shows the mail window without blocking until it is closed.
            mail.GetType().InvokeMember("Display", BindingFlags.InvokeMethod, null, mail, new object[] { false });
            Log.I("mail", "Outlook: new mail with " + Path.GetFileName(pdfPath) + " displayed");
            return true;
        }

        // ------------------------------------------------------------------ .eml draft

        /// <summary>Writes an unsent MIME draft beside the PDF and asks the system to open it. The draft
        /// counts once written; a failure to open it is only logged.</summary>
        static void Eml(string pdfPath, string subject)
        {
            // "scan.pdf" gives "scan.eml" in the same folder. An existing file of that name is
            // overwritten.
            string eml = Path.ChangeExtension(pdfPath, ".eml");
            string name = Path.GetFileName(pdfPath);
            // The GUID in "N" form adds 32 hex digits, which keeps the boundary from turning up in
            // the header or base64 text.
            string boundary = "----=_VelmeRio_" + Guid.NewGuid().ToString("N");
            StringBuilder sb = new StringBuilder();
            // Mail programs that honour X-Unsent open the file as a draft to edit and send rather
            // than as a received message.
            sb.Append("X-Unsent: 1\r\n");
            // The subject is sent as an RFC 2047 encoded word, so non-ASCII letters survive in the
            // header.
            sb.Append("Subject: =?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(subject)) + "?=\r\n");
            // The invariant culture keeps day and month names in English, as mail dates need. The
            // offset's colon is dropped, so "+02:00" becomes "+0200".
            sb.Append("Date: " + DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture) + DateTime.Now.ToString("zzz").Replace(":", "") + "\r\n");
            sb.Append("MIME-Version: 1.0\r\n");
            sb.Append("Content-Type: multipart/mixed; boundary=\"" + boundary + "\"\r\n\r\n");
            sb.Append("--" + boundary + "\r\n");
            // The text part is left empty: its headers are followed by a blank body.
            sb.Append("Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\n\r\n");
            sb.Append("--" + boundary + "\r\n");
            sb.Append("Content-Type: application/pdf; name=\"" + name + "\"\r\n");
            sb.Append("Content-Disposition: attachment; filename=\"" + name + "\"\r\n");
            sb.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            // InsertLineBreaks wraps the base64 at 76 characters per line, keeping every line
            // within mail line limits.
            sb.Append(Convert.ToBase64String(File.ReadAllBytes(pdfPath), Base64FormattingOptions.InsertLineBreaks)).Append("\r\n");
            sb.Append("--" + boundary + "--\r\n");
            File.WriteAllText(eml, sb.ToString(), new UTF8Encoding(false));
            Log.I("mail", "draft written: " + eml);
            // UseShellExecute hands the file to whatever program is registered for .eml.
            try { Process.Start(new ProcessStartInfo(eml) { UseShellExecute = true }); }
            catch (Exception ex) { Log.W("mail", "no program opened " + eml + ": " + ex.Message); }
        }
    }
}
