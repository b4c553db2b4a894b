/*
 * Asks Windows' WinVerifyTrust whether one file carries a valid Authenticode signature and turns
 * the answer into the SignatureState that SignaturePolicy judges. The file path, a file-info block
 * and the trust-data block are placed in unmanaged memory. WinVerifyTrust is then called twice on
 * the same block, first to verify and then to close the state it opened. The finally block frees
 * all three allocations whether the check returned, failed or threw.
 */
namespace ZenriRio.Updater;

using System;
using System.Runtime.InteropServices;
using ZenriRio.Core.Updates.Apply;

/// <summary>
/// WinVerifyTrust around one file: signature and certificate chain, without
/// revocation checks.
/// </summary>
internal static class Authenticode
{
    /// <summary>
    /// The policy action passed to both WinVerifyTrust calls; the close call must use the same one
    /// as the verify call.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private const uint UiNone = 2;
    private const uint RevokeNone = 0;
    private const uint ChoiceFile = 1;
    private const uint StateActionVerify = 1;
    private const uint StateActionClose = 2;
    private const uint RevocationCheckNone = 0x00000010;
    /// <summary>
    /// These three results count as NotSigned; any other non-zero result counts as Invalid.
    /// </summary>
    private const int NoSignature = unchecked((int)0x800B0100); // TRUST_E_NOSIGNATURE
    private const int SubjectFormUnknown = unchecked((int)0x800B0003);
    private const int ProviderUnknown = unchecked((int)0x800B0001);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid action, IntPtr data);

    public static SignatureState StateOf(string path)
    {
        var filePath = IntPtr.Zero;
        var fileInfo = IntPtr.Zero;
        var trustData = IntPtr.Zero;
        try
        {
            filePath = Marshal.StringToHGlobalUni(path);
            // cbStruct is set to the marshalled size of the struct, so the API can tell which
            // layout it has been given.
            var info = new FileInfo { cbStruct = (uint)Marshal.SizeOf(typeof(FileInfo)), pcwszFilePath = filePath };
            fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileInfo)));
            Marshal.StructureToPtr(info, fileInfo, false);

            var data = new TrustData
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(TrustData)),
                dwUIChoice = UiNone,
                fdwRevocationChecks = RevokeNone,
                dwUnionChoice = ChoiceFile,
                pFile = fileInfo,
                dwStateAction = StateActionVerify,
                dwProvFlags = RevocationCheckNone
            };
            trustData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustData)));
            Marshal.StructureToPtr(data, trustData, false);

            var action = GenericVerifyV2;
            // The verify result is kept here, because the close call below reuses the block and
            // its own return value is ignored.
            var result = WinVerifyTrust(IntPtr.Zero, ref action, trustData);

            // Closing the state data is part of the API contract.
            var closing = (TrustData)Marshal.PtrToStructure(trustData, typeof(TrustData));
            // Reading the block back picks up the state handle that the verify call stored in
            // hWVTStateData, so the close call releases the state that call opened.
            closing.dwStateAction = StateActionClose;
            Marshal.StructureToPtr(closing, trustData, false);
            WinVerifyTrust(IntPtr.Zero, ref action, trustData);

            // Zero is the only result treated as a valid signature.
            if (result == 0)
            {
                return SignatureState.Valid;
            }
            if (result == NoSignature || result == SubjectFormUnknown || result == ProviderUnknown)
            {
                return SignatureState.NotSigned;
            }
            return SignatureState.Invalid;
        }
        catch (Exception)
        {
            // A check that cannot run counts as not signed.
            return SignatureState.NotSigned;
        }
        finally
        {
            if (trustData != IntPtr.Zero) Marshal.FreeHGlobal(trustData);
            if (fileInfo != IntPtr.Zero) Marshal.FreeHGlobal(fileInfo);
            if (filePath != IntPtr.Zero) Marshal.FreeHGlobal(filePath);
        }
    }

    /// <summary>
    /// A sequential struct that is copied field by field into native memory, so its fields must
    /// keep this order and these types.
    /// </summary>
    private struct FileInfo
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// As with FileInfo, the field order is what WinVerifyTrust reads; hWVTStateData links the
    /// verify call to the close call.
    /// </summary>
    private struct TrustData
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
}
