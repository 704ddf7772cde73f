/*
 * Wraps a native signal-processing library whose handle must be leased before audio can be
 * processed. The constructor opens a device, creates the native state from it and checks a fixed
 * latency. Callers then bind an account, start a request with Begin, and pass the server's lease
 * together with the resource manifest and chunks to Accept under the id Begin returned. Each
 * public call goes through Handle, so it throws once Dispose has cleared the state, and Check
 * turns any nonzero native result into an exception carrying the library's last error text.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;

namespace Calmenex.PublicApi;

[SupportedOSPlatform("windows")]
public sealed class NativeLease : IDisposable
{
    private const string Dll = "calmenex_authorized_dsp.dll";
    /// <summary>
    /// Native state pointer; zero means not created or already destroyed.
    /// </summary>
    private nint state;
    public uint LatencyFrames { get; }
    public NativeLease()
    {
        // The device handle is needed only to create the state, so the finally below closes it on
        // success and on failure, while the state outlives it.
        nint device = Open(); if (device == 0) throw Failure();
        try { state = Create(device); if (state == 0) throw Failure(); }
        finally { Close(device); }
        // Any reported latency other than 432 frames destroys the new state before throwing, so a
        // failed constructor leaks nothing.
        LatencyFrames = Latency(); if (LatencyFrames != 432) { Dispose(); throw new InvalidDataException("N1 latency contract"); }
    }
    public void Bind(ulong account, string sessionToken)
    {
        // The token goes through DeviceProof.Nonce before anything reaches the native side.
        DeviceProof.Nonce(sessionToken);
        Check(BindNative(Handle, account, DeviceProof.Hash(System.Text.Encoding.ASCII.GetBytes(sessionToken))));
    }
    public (ulong Request, string Nonce) Begin()
    {
        byte[] nonce = new byte[32];
        Check(BeginNative(Handle, nonce, 32, out ulong request));
        return (request, DeviceProof.Base64Url(nonce));
    }
    public void Revoke()
    {
        // Binding account 0 with a string of 64 '0' characters is expected to fail natively; a
        // zero (success) result is treated as an error.
        if (BindNative(Handle, 0, new string('0', 64)) == 0)
            throw new InvalidOperationException("N1 invalid binding unexpectedly accepted");
    }
    private readonly record struct NativeBytes(nint Data, uint Size);
    public void Accept(ulong requestId, LeaseDto lease, byte[] manifest, IReadOnlyList<byte[]> chunks)
    {
        // The lease fields are sent to the native side as a single JSON object with the keys
        // payload, signature, key and parameters.
        var envelope = JsonSerializer.SerializeToUtf8Bytes(new { payload = lease.Payload, signature = lease.Signature, key = lease.WrappedKey, parameters = lease.SealedParams });
        var pins = new List<GCHandle>();
        NativeBytes Pin(byte[] bytes)
        {
            // Each handle is recorded before its address is used, so the finally frees every
            // buffer pinned so far even if a later Pin throws.
            var h = GCHandle.Alloc(bytes, GCHandleType.Pinned); pins.Add(h);
            return new() { Data = h.AddrOfPinnedObject(), Size = (uint)bytes.Length };
        }
        try
        {
            var n = Pin(envelope); var m = Pin(manifest);
            var cs = chunks.Select(Pin).ToArray();
            // The pins stay in place for the whole native call so the garbage collector cannot
            // move the buffers it reads.
            Check(AcceptNative(Handle, requestId, n, m, cs, (uint)cs.Length));
        }
        finally { foreach (var h in pins) h.Free(); }
    }
    /// <summary>
    /// Only the low four bits reach the native side, so 0x1F becomes 0xF.
    /// </summary>
    public void SetFlags(uint flags) { Flags(Handle, flags & 15u); }
    public int Process(float[] input, float[] output, int frames)
    {
        // Buffers hold two floats per frame, so 256 frames need at least 512 floats in each; the
        // products are computed as long to avoid int overflow.
        if (frames < 0 || input.Length < frames * 2L || output.Length < frames * 2L) throw new ArgumentOutOfRangeException(nameof(frames));
        // The native result is returned as is, not passed through Check.
        return ProcessNative(Handle, input, output, (uint)frames);
    }
    public ulong[] State() { var result = new ulong[4]; Check(StateNative(Handle, result, 4)); return result; }
    private nint Handle => state != 0 ? state : throw new ObjectDisposedException(nameof(NativeLease));
    /// <summary>
    /// Repeated calls do nothing after the first because the state is zeroed.
    /// </summary>
    public void Dispose() { if (state != 0) { Destroy(state); state = 0; } }
    private static void Check(int result) { if (result != 0) throw Failure(); }
    private static Exception Failure() => new InvalidOperationException("N1: " + Marshal.PtrToStringAnsi(Error()));
    /// <summary>
    /// Restricts the library search for this import to System32 and the assembly's own folder.
    /// </summary>
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32 | DllImportSearchPath.AssemblyDirectory)]
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_device_open")]
    private static extern nint Open();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_device_close")] private static extern void Close(nint device);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_create")] private static extern nint Create(nint device);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_destroy")] private static extern void Destroy(nint value);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_bind", CharSet = CharSet.Ansi)] private static extern int BindNative(nint value, ulong account, string hash);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_begin")] private static extern int BeginNative(nint value, [Out] byte[] nonce, uint capacity, out ulong request);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_accept")] private static extern int AcceptNative(nint value, ulong request, NativeBytes envelope, NativeBytes manifest, [In] NativeBytes[] chunks, uint count);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_set_flags")] private static extern void Flags(nint value, uint flags);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_process")] private static extern int ProcessNative(nint value, [In] float[] input, [Out] float[] output, uint frames);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_latency_frames")] private static extern uint Latency();
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_state")] private static extern int StateNative(nint value, [Out] ulong[] result, uint count);
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, EntryPoint = "ep_n1_last_error")] private static extern nint Error();
}
