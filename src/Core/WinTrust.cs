/*
 * Checks a file's Authenticode signature by calling WinVerifyTrust with the generic verify action,
 * no UI and no revocation checking. Verify copies a file-info struct into unmanaged memory, points
 * the trust data at it, and treats only a zero status as a valid signature. Updater.Signer calls
 * it before it reads the certificate subject.
 */
using System;
using System.Runtime.InteropServices;

namespace OsmanlicaKlavye.Core
{
    /// <summary>Minimal WinVerifyTrust wrapper for checking a file's Authenticode signature.</summary>
    internal static class WinTrust
    {
        /// <summary>
        /// CharSet.Unicode marshals the path as a pointer to a wide string, matching the native
        /// field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public nint hFile;
            public nint pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            /// <summary>
            /// Field order and sizes must match the native layout, because cbStruct tells the API
            /// how large a struct it was given.
            /// </summary>
            public uint cbStruct;
            public nint pPolicyCallbackData;
            public nint pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public nint pFile;
            public uint dwStateAction;
            public nint hWVTStateData;
            public nint pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public nint pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

        public static bool Verify(string path)
        {
            // WINTRUST_ACTION_GENERIC_VERIFY_V2.
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            var file = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = path,
            };
            // The file info goes into unmanaged memory because WINTRUST_DATA carries it only as a
            // pointer.
            var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>(file));
            try
            {
                Marshal.StructureToPtr(file, filePtr, fDeleteOld: false);
                var data = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = 2,                 // no UI
                    fdwRevocationChecks = 0,        // don't require network revocation checks
                    dwUnionChoice = 1,              // WTD_CHOICE_FILE
                    pFile = filePtr,
                    dwStateAction = 0,              // WTD_STATEACTION_IGNORE
                    dwProvFlags = 0x10,             // WTD_REVOCATION_CHECK_NONE
                };
                // Any nonzero status, such as an unsigned or untrusted file, yields false.
                return WinVerifyTrust(0, ref action, ref data) == 0;
            }
            finally
            {
                // DestroyStructure frees the path string that StructureToPtr allocated, before the
                // block itself is freed.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
                Marshal.FreeHGlobal(filePtr);
            }
        }
    }
}
