using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace RallaTia.Core.Platform;

/// <summary>
/// Trusted: valid signature from a trusted chain. NotSigned: no signature. Stripped: no signature
/// although the file still has a certificate table (a signature removed or mangled). Broken: the
/// file changed after it was signed. Invalid: any other failure. NotFound: no file.
/// </summary>
public enum SignatureState { Trusted, NotSigned, Stripped, Broken, Invalid, NotFound }

public sealed record SignatureInfo(SignatureState State, string? Signer);

/// <summary>Authenticode checks through WinVerifyTrust.</summary>
public static class Authenticode
{
    private static readonly ConcurrentDictionary<(string, long, DateTime), SignatureInfo> Cache = new();

    /// <summary>Cached by path, size and write time.</summary>
    public static SignatureInfo Check(string? path)
    {
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return new(SignatureState.NotFound, null);
        var fi = new FileInfo(path);
        return Cache.GetOrAdd((fi.FullName.ToLowerInvariant(), fi.Length, fi.LastWriteTimeUtc), _ => CheckFresh(path));
    }

    /// <summary>Always checks the file as it is now.</summary>
    public static SignatureInfo CheckFresh(string path)
    {
        if (!File.Exists(path)) return new(SignatureState.NotFound, null);
        uint hr;
        try { hr = Verify(path); }
        catch { return new(SignatureState.Invalid, null); }
        var state = hr switch
        {
            0 => SignatureState.Trusted,
            TrustENoSignature or TrustESubjectFormUnknown => HasCertificateTable(path) ? SignatureState.Stripped : SignatureState.NotSigned,
            TrustEBadDigest => SignatureState.Broken,
            _ => SignatureState.Invalid,
        };
        return new(state, state is SignatureState.Trusted or SignatureState.Invalid ? Signer(path) : null);
    }

    private static string? Signer(string path)
    {
        try
        {
#pragma warning disable SYSLIB0057
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch { return null; }
    }

    /// <summary>Size of the PE certificate table (data directory 4) is not zero.</summary>
    private static bool HasCertificateTable(string path)
    {
        try
        {
            using var br = new BinaryReader(File.OpenRead(path));
            if (br.ReadUInt16() != 0x5A4D) return false;
            br.BaseStream.Position = 0x3C;
            int pe = br.ReadInt32();
            br.BaseStream.Position = pe + 24;
            int dirs = br.ReadUInt16() == 0x20B ? pe + 24 + 112 : pe + 24 + 96;
            br.BaseStream.Position = dirs + 4 * 8 + 4;
            return br.ReadUInt32() != 0;
        }
        catch { return false; }
    }

    private const uint TrustENoSignature = 0x800B0100, TrustESubjectFormUnknown = 0x800B0003, TrustEBadDigest = 0x80096010;

    private static uint Verify(string path)
    {
        var file = new FileInfoStruct { cbStruct = (uint)Marshal.SizeOf<FileInfoStruct>(), pcwszFilePath = path };
        IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoStruct>());
        try
        {
            Marshal.StructureToPtr(file, pFile, false);
            var data = new TrustData
            {
                cbStruct = (uint)Marshal.SizeOf<TrustData>(), dwUIChoice = 2 /* none */, fdwRevocationChecks = 0,
                dwUnionChoice = 1 /* file */, pFile = pFile, dwStateAction = 0, dwProvFlags = 0x80 /* no network for revocation */,
            };
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            return (uint)WinVerifyTrust(new IntPtr(-1), ref action, ref data);
        }
        finally
        {
            Marshal.DestroyStructure<FileInfoStruct>(pFile);
            Marshal.FreeHGlobal(pFile);
        }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfoStruct
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);
}

/// <summary>Starts a program only when its signature is trusted and names the expected signer.</summary>
public static class SignedLauncher
{
    public static bool IsSignedBy(string path, string signer) =>
        Authenticode.CheckFresh(path) is { State: SignatureState.Trusted } s && string.Equals(s.Signer, signer, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The file stays open against writes from the check until the process has started, so the
    /// program run is the one checked. Unless <paramref name="allowSuspend"/>, the PC is kept from
    /// sleeping while it runs.
    /// </summary>
    public static async Task<ProcessResult> RunAsync(string exe, string signer, string args, TimeSpan timeout,
        CancellationToken ct = default, System.Text.Encoding? encoding = null, Action<string>? onLine = null,
        bool noConsole = false, bool allowSuspend = false)
    {
        Task<ProcessResult> run;
        using (new FileStream(exe, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (!IsSignedBy(exe, signer))
                throw new System.Security.SecurityException($"« {exe} » n'est pas signé par {signer}.");
            run = ProcessRunner.RunAsync(exe, args, timeout, ct, encoding, onLine, noConsole);
        }
        using var awake = allowSuspend ? null : new Timer(_ => KeepAwake(), null, TimeSpan.Zero, TimeSpan.FromSeconds(30));
        return await run;
    }

    private static void KeepAwake()
    {
        try { SetThreadExecutionState(0x00000001 /* ES_SYSTEM_REQUIRED */); } catch { }
    }

    [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint flags);
}
