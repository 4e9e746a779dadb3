/*
 * Checks a file's Authenticode signature by building WINTRUST_FILE_INFO and WINTRUST_DATA in
 * CoTaskMem, pointing the data at the file info, and calling WinVerifyTrust. Only a zero result
 * counts as trusted; any other result is logged as hex. The path string and both structures live
 * in unmanaged memory, and the finally block frees each one that was allocated.
 */
using System;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Authenticode check of a file's embedded signature through WinVerifyTrust
    /// (WINTRUST_ACTION_GENERIC_VERIFY_V2), without any UI.
    /// </summary>
    public static class WinTrust
    {
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        /// <summary>
        /// This value is passed as the hwnd argument of WinVerifyTrust in place of a real window
        /// handle.
        /// </summary>
        private static readonly IntPtr InvalidHandleValue = new IntPtr(-1);

        /// <summary>
        /// Sequential layout mirrors the native WINTRUST_FILE_INFO. hFile and pgKnownSubject stay
        /// zero, so only the path identifies the file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// The field order must match the native WINTRUST_DATA exactly, because the whole structure
        /// is copied into unmanaged memory field by field.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public WinTrustDataUiChoice dwUIChoice;
            public WinTrustDataRevocationChecks fdwRevocationChecks;
            public WinTrustDataChoice dwUnionChoice;
            public IntPtr pFile;
            public WinTrustDataStateAction dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public WinTrustDataUiContext dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// With MarshalAs LPStruct, the Guid is passed as a pointer to a GUID. SetLastError is off
        /// because the status comes back as the return value.
        /// </summary>
        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, IntPtr data);

        /// <summary>
        /// True when the file carries a valid embedded signature that chains to a trusted root;
        /// <paramref name="checkRevocation"/> also checks the whole chain for revoked certificates.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string fileName, bool checkRevocation)
        {
            // A null fileName gives IntPtr.Zero here, and FreeCoTaskMem ignores a zero pointer in
            // the finally block.
            IntPtr filePath = Marshal.StringToCoTaskMemUni(fileName);
            IntPtr fileInfoPtr = IntPtr.Zero;
            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                WinTrustFileInfo fileInfo = new WinTrustFileInfo
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                    pcwszFilePath = filePath
                };
                // fDeleteOld is false because the block was just allocated and holds no earlier
                // structure to release.
                fileInfoPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustFileInfo>());
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

                // The Ignore state action keeps no verification state, so hWVTStateData stays zero
                // and no second closing call is needed.
                WinTrustData data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = WinTrustDataUiChoice.None,
                    fdwRevocationChecks = checkRevocation ? WinTrustDataRevocationChecks.WholeChain : WinTrustDataRevocationChecks.None,
                    dwUnionChoice = WinTrustDataChoice.File,
                    pFile = fileInfoPtr,
                    dwStateAction = WinTrustDataStateAction.Ignore,
                    dwUIContext = WinTrustDataUiContext.Execute
                };
                dataPtr = Marshal.AllocCoTaskMem(Marshal.SizeOf<WinTrustData>());
                Marshal.StructureToPtr(data, dataPtr, false);

                uint result = WinVerifyTrust(InvalidHandleValue, GenericVerifyV2, dataPtr);
                if (result != 0)
                {
                    // The code is written as eight hex digits; a result of 255, for example, is
                    // logged as 0x000000FF.
                    Log.Warn($"Signature of '{fileName}' is not trusted: 0x{result:X8}");
                }

                return result == 0;
            }
            finally
            {
                // These zero checks matter because an exception thrown before an allocation leaves
                // that pointer at IntPtr.Zero.
                if (dataPtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(dataPtr);
                }

                if (fileInfoPtr != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(fileInfoPtr);
                }

                Marshal.FreeCoTaskMem(filePath);
            }
        }
    }
}
