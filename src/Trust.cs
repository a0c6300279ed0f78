using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace RendaDex
{
    /// <summary>
    /// Path containment, private folders and the Authenticode check that the engine relies on
    /// before it deletes or runs anything.
    /// </summary>
    public static class Trust
    {
        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WINTRUST_DATA pWVTData);

        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_IGNORE = 0;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// True when the full path of path lies strictly inside the full path of root, compared
        /// case-insensitively on whole path segments: "C:\AppX\a" is not inside "C:\App".
        /// </summary>
        public static bool IsInside(string path, string root)
        {
            string full = Path.GetFullPath(path).TrimEnd('\\', '/');
            string baseDir = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            return full.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Creates the folder with a protected access list (nothing inherited) that grants full
        /// control only to the current user, or to Administrators and SYSTEM when elevated, so no
        /// other account can put or swap a file in it.
        /// </summary>
        public static void CreatePrivateDirectory(string path, bool elevated)
        {
            IdentityReference[] owners = elevated
                ? new IdentityReference[] { new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) }
                : new IdentityReference[] { WindowsIdentity.GetCurrent().User };
            DirectorySecurity security = new DirectorySecurity();
            security.SetAccessRuleProtection(true, false);
            foreach (IdentityReference owner in owners)
            {
                security.AddAccessRule(new FileSystemAccessRule(owner, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            }
            Directory.CreateDirectory(path, security);
        }

        /// <summary>
        /// True only when WinVerifyTrust accepts the file's Authenticode signature and the signing
        /// certificate names Microsoft Corporation as its organisation. Any failure is false.
        /// </summary>
        public static bool IsMicrosoftSigned(string file)
        {
            IntPtr fileInfoPtr = IntPtr.Zero;
            try
            {
                WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO();
                fileInfo.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                fileInfo.pcwszFilePath = file;
                fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                WINTRUST_DATA data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = WTD_UI_NONE;
                data.fdwRevocationChecks = WTD_REVOKE_NONE;
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pFile = fileInfoPtr;
                data.dwStateAction = WTD_STATEACTION_IGNORE;
                if (WinVerifyTrust(IntPtr.Zero, WINTRUST_ACTION_GENERIC_VERIFY_V2, ref data) != 0) return false;

                X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
                // One name part per line, so "O=Microsoft Corporation" must be a whole part.
                foreach (string part in cert.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines).Split('\r', '\n'))
                {
                    if (part.Trim().Equals("O=Microsoft Corporation", StringComparison.Ordinal)) return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (fileInfoPtr != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(fileInfoPtr, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(fileInfoPtr);
                }
            }
        }
    }
}
