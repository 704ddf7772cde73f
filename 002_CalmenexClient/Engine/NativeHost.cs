/*
 * Wraps a native audio host library loaded from a verified manifest, binding its C exports to
 * delegates and checking struct layouts, ABI version, latency and reported capabilities against
 * fixed expectations before use. Two thread roles share one instance: the first thread to call
 * Process or another owner method becomes the fixed audio owner, while control methods run under a
 * lock on other threads. After each native process call the owner reads product and wind state,
 * polls up to eight wind events and queues a snapshot into a ring that control-side readers drain,
 * keeping the newest. Once an audio owner exists, Dispose requires AudioStopped first.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Calmenex.Engine;

internal sealed class NativeHost : IHostAudio, IDisposable
{
    /// <summary>
    /// Both values are compared with what the loaded library reports from its ABI and latency
    /// exports; any difference aborts construction.
    /// </summary>
    private const uint ExpectedAbi = 1, ExpectedLatency = 432;
    /// <summary>
    /// Each delegate mirrors one cdecl export bound by name in the constructor; int results are
    /// status codes, which control calls pass to Check (any nonzero value fails) while Process
    /// treats only negative values as errors.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int ProcessCall(nint host, float* input, float* output, uint frames);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int PublicCall(nint host, byte* bytes, uint capacity, out uint required);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int IdCall(nint host, byte* bytes, uint capacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int SignCall(nint host, byte* digest, byte* signature, uint capacity);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int BindCall(nint host, ulong user, byte* hash);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int BeginCall(nint host, byte* nonce, uint capacity, out ulong request);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private unsafe delegate int AcceptCall(nint host, ulong request, byte* credential, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int FailureCall(nint host, ulong request, uint revoked);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void FlagsCall(nint host, uint flags);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint StateCall(nint host);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GapCall(nint host, ulong frames);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void Destroy(nint host);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int CapsCall(nint host, ref ProductAbi.Caps value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ControlsCall(nint host, ref ProductAbi.Controls value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int ProductStateCall(nint host, ref ProductAbi.State value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int WindStateCall(nint host, ref ProductAbi.WindState value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int WindEventCall(nint host, ref ProductAbi.WindEvent value, uint size);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate uint Abi();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate nint Create(ref Config config);

    /// <summary>
    /// Sequential layout of 8 + 24 + 8 bytes totals 40 on x64, which the constructor checks; Bytes
    /// is set to that size and References points to a Reference array of Count entries.
    /// </summary>
    internal struct Config
    {
        public uint Bytes; public uint Reserved; public nint Auth, Engine, References; public uint Count, Reserved2;
    }

    /// <summary>
    /// Two uints, two ulongs, a pointer and two uints give 40 bytes on x64; Pcm points at
    /// interleaved stereo floats and Frames is the float count divided by two.
    /// </summary>
    internal struct Reference
    {
        public uint Bytes, Source; public ulong Resource, Family; public nint Pcm; public uint Frames, Reserved;
    }

    private readonly nint library;
    private readonly Destroy destroy;
    private readonly ProductAbi.Caps capabilities;
    private readonly IProductionControlEndpoint controls;
    private readonly ProcessCall process;
    private readonly PublicCall devicePublic;
    private readonly IdCall deviceId;
    private readonly SignCall sign;
    private readonly BindCall bind;
    private readonly BeginCall begin;
    private readonly AcceptCall accept;
    private readonly FailureCall failure;
    private readonly StateCall state, partial;
    private readonly GapCall gap;
    private readonly FlagsCall flags;
    private readonly CapsCall productCaps;
    private readonly ControlsCall productControls;
    private readonly ProductStateCall productState;
    private readonly WindStateCall windState;
    private readonly WindEventCall windEvent;
    /// <summary>
    /// Reused every callback to hold at most eight polled wind events; eventCount and eventRead
    /// index into it and are reset by each Observe.
    /// </summary>
    private readonly ProductAbi.WindEvent[] events = new ProductAbi.WindEvent[8];
    /// <summary>
    /// Filled by the audio owner in Observe and drained under the control lock; its Dropped count
    /// is reported by Project.
    /// </summary>
    private readonly AudioRing<ProductSnapshot> snapshots = new(256);
    private readonly object control = new();
    /// <summary>
    /// Newest snapshot seen so far; it is kept when the ring is empty so readers still get the last
    /// known state.
    /// </summary>
    private ProductSnapshot? lastSnapshot;
    /// <summary>
    /// Stopwatch timestamps where zero means unset: recognitionStart marks the first callback with
    /// the recognition bit on, firstLock the first lock observed after it.
    /// </summary>
    private long recognitionStart, firstLock;
    private nint instance;
    /// <summary>
    /// audioOwner holds the owner's managed thread id or zero, inProcess counts Process calls in
    /// flight, stopped becomes 1 after AudioStopped, and eventCount and eventRead track the events
    /// array.
    /// </summary>
    private int audioOwner, inProcess, stopped, eventCount, eventRead;
    public ProductAbi.Caps Caps => capabilities;
    public int LatencyFrames { get; }

    // Beta-only persistence, produced after native Process on the owner.
    private BetaOwnerState debugOwnerState = new(
        ulong.MaxValue,
        0, 0, false, 0, 0, false, 0f, 0f, ulong.MaxValue, ulong.MaxValue,
        false, 0, 0, 0, 0, ulong.MaxValue, 0, 0UL, -1L);
    /// <summary>
    /// Replaced as a whole after each successful native process call on the owner thread; readers
    /// see whichever instance was last assigned.
    /// </summary>
    public BetaOwnerState DebugOwnerState => debugOwnerState;

    /// <summary>
    /// Drains every queued snapshot so only the newest remains, then returns it, or null if no
    /// callback has completed yet.
    /// </summary>
    internal ProductSnapshot? ReadProductSnapshot()
    {
        lock (control)
        {
            ControlThread();
            while (snapshots.Take(out var queued))
                lastSnapshot = queued;
            return lastSnapshot;
        }
    }

    /// <summary>
    /// Combines the raw native state with the latest snapshot and the last control receipt. A
    /// receipt counts as confirmed only when it was submitted and the newest snapshot shows an
    /// applied transaction with the same sequence; for example receipt sequence 7 with
    /// Adopted.Sequence 7 and HasApplied 1 confirms, while 6 does not. The rejection reason appears
    /// only while unconfirmed, wind lock stays null until the native side reports a known state,
    /// and effective flags are reported only while the raw state is Active.
    /// </summary>
    public HostProjection Project()
    {
        lock (control)
        {
            ControlThread();
            while (snapshots.Take(out var queued))
                lastSnapshot = queued;
            var raw = (HostState)state(instance);
            var confirmed = receipt.Submitted && lastSnapshot is { State.HasApplied: not 0 } applied &&
                applied.State.Adopted.Sequence == (uint)receipt.Sequence;
            var wind = lastSnapshot is { Wind.Known: not 0 } snapshot ? snapshot.Wind.Locked != 0 : (bool?)null;
            var recognition = WindRecognition.Project(confirmed ? lastSnapshot : null, raw, Stopwatch.GetTimestamp(), receipt.Requested.Master && receipt.Requested.Wind);
            return new HostProjection(raw, receipt.Requested.DesiredFlags, confirmed, wind, confirmed ? null : receipt.Reason, recognition, lastSnapshot?.State.Adopted.Sequence ?? 0, snapshots.Dropped, lastSnapshot?.Wind.EventsDropped ?? 0, lastSnapshot is not null, raw == HostState.Active ? lastSnapshot?.State.EffectiveFlags ?? 0 : 0);
        }
    }

    /// <summary>
    /// Checks run in order: process role, Windows x64, one to five references, struct sizes,
    /// product ABI layout and manifest, then the library is loaded. Any later failure destroys a
    /// created instance and frees the library before rethrowing.
    /// </summary>
    public NativeHost(LocalHostManifest manifest, HostReference[] references)
    {
        ClientProcessRole.RequireAudioCore();
        if (!OperatingSystem.IsWindows() || !Environment.Is64BitProcess) throw new PlatformNotSupportedException("Host is Windows x64.");
        if (references.Length is < 1 or > 5) throw new ArgumentOutOfRangeException(nameof(references));
        if (Marshal.SizeOf<Reference>() != 40 || Marshal.SizeOf<Config>() != 40) throw new InvalidDataException("x64 structure layout mismatch.");
        ProductAbi.Verify();
        manifest.Verify();
        library = NativeLibrary.Load(manifest.HostPath);
        DebugIdentity = new
        {
            HostSha256 = manifest.HostSha256,
            AuthSha256 = manifest.AuthSha256,
            EngineSha256 = manifest.EngineSha256,
            VerificationId = Guid.NewGuid().ToString("N"),
            expectedLatencyFrames = ExpectedLatency,
            references = Array.ConvertAll(references, r => new
            {
                resourceId = r.ResourceId,
                familyId = r.FamilyId,
                source = r.Source,
                frames = r.Pcm.Length / 2,
                sha256 = Convert.ToHexString(SHA256.HashData(MemoryMarshal.AsBytes(r.Pcm.AsSpan()))).ToLowerInvariant()
            })
        };
        // PCM pins and the two native path strings are released in the finally block, so the
        // pointers handed to ep_host_create are valid only for the duration of that call.
        var pins = new GCHandle[references.Length];
        var auth = nint.Zero; var engine = nint.Zero;
        try
        {
            destroy = Export<Destroy>("ep_host_destroy");
            process = Export<ProcessCall>("ep_host_process"); state = Export<StateCall>("ep_host_state");
            partial = Export<StateCall>("ep_host_partial_frames"); gap = Export<GapCall>("ep_host_notify_input_gap");
            flags = Export<FlagsCall>("ep_host_set_flags"); devicePublic = Export<PublicCall>("ep_host_device_public");
            deviceId = Export<IdCall>("ep_host_device_id"); sign = Export<SignCall>("ep_host_sign_digest");
            bind = Export<BindCall>("ep_host_bind"); begin = Export<BeginCall>("ep_host_begin");
            accept = Export<AcceptCall>("ep_host_accept"); failure = Export<FailureCall>("ep_host_failure");
            productCaps = Export<CapsCall>("ep_host_get_product_caps_v1");
            productControls = Export<ControlsCall>("ep_host_set_product_controls_v1");
            productState = Export<ProductStateCall>("ep_host_get_product_state_v1");
            windState = Export<WindStateCall>("ep_host_get_product_wind_state_v1");
            windEvent = Export<WindEventCall>("ep_host_poll_product_wind_event_v1");
            // These two exports are resolved and called once here rather than stored.
            if (Export<Abi>("ep_host_abi")() != ExpectedAbi || Export<Abi>("ep_host_latency_frames")() != ExpectedLatency)
                throw new InvalidDataException("Host ABI/latency mismatch.");
            var native = new Reference[references.Length];
            for (int i = 0; i < native.Length; i++)
            {
                var r = references[i];
                // Source must be 1 or 2, and the float count must be even and between 192,000 (2 s
                // of 48 kHz stereo) and 57,600,000 (600 s). For example, a 5-second clip holds
                // 480,000 floats, giving 240,000 frames.
                if (r.ResourceId == 0 || r.FamilyId == 0 || r.Source is not (1U or 2U) ||
                    r.Pcm.Length is < 48000 * 2 * 2 or > 48000 * 600 * 2 || (r.Pcm.Length & 1) != 0 ||
                    Array.Exists(r.Pcm, x => !float.IsFinite(x)))
                    throw new InvalidDataException("Reference must be complete finite stereo float32 PCM at 48kHz, 2..600 seconds, with valid identifiers.");
                // Each reference is compared only with earlier ones, so any pair sharing a
                // resource or family id is caught once; with at most five entries the quadratic
                // scan stays small.
                for (int j = 0; j < i; j++) if (references[j].ResourceId == r.ResourceId || references[j].FamilyId == r.FamilyId) throw new InvalidDataException("Duplicate reference resource or family.");
                pins[i] = GCHandle.Alloc(r.Pcm, GCHandleType.Pinned);
                native[i] = new()
                {
                    Bytes = 40, Source = r.Source, Resource = r.ResourceId, Family = r.FamilyId,
                    Pcm = pins[i].AddrOfPinnedObject(), Frames = checked((uint)(r.Pcm.Length / 2))
                };
            }
            auth = Marshal.StringToHGlobalUni(manifest.AuthPath); engine = Marshal.StringToHGlobalUni(manifest.EnginePath);
            unsafe
            {
                // fixed keeps the managed Reference array in place while create reads it through
                // the References pointer.
                fixed (Reference* refs = native)
                {
                    var config = new Config { Bytes = 40, Auth = auth, Engine = engine, References = (nint)refs, Count = (uint)native.Length };
                    instance = Export<Create>("ep_host_create")(ref config);
                }
            }
            if (instance == nint.Zero) throw new InvalidOperationException("Host creation failed; no legacy engine fallback.");
            // Size and Schema are preset so the native side sees the expected struct version; the
            // returned values are then compared field by field, with LoudMask allowed to be 15 or
            // 31.
            var caps = new ProductAbi.Caps { Size = 64, Schema = 1 };
            Check(productCaps(instance, ref caps, 64));
            if (caps.Size != 64 || caps.Schema != 1 || caps.ControlsSize != 32 || caps.StateSize != 96 ||
                caps.SampleRate != 48000 || caps.Channels != 2 || caps.LatencyFrames != ExpectedLatency || caps.TransitionFrames != 960 ||
                caps.DefaultEnhancement != 2 || caps.DefaultLoud != 2 || caps.DefaultDetector != 0 ||
                caps.LowcutHz != 60 || caps.EnhancementHz != 120 || caps.EnhancementMask != 31 ||
                caps.LoudMask is not (15U or 31U) || caps.Reserved != 0)
                throw new InvalidDataException("Production caps mismatch.");
            capabilities = caps;
            // Control submissions go through the publisher, which writes the 32-byte Controls
            // struct to this native instance.
            controls = new ProductControlPublisher(value => productControls(instance, ref value, 32));
            LatencyFrames = (int)ExpectedLatency;
            // A safe initial configuration must be accepted before the host is usable; this also
            // stores the first receipt.
            if (!Configure(ProductionControls.Safe).Submitted) throw new InvalidDataException("Initial safe transaction rejected.");
            // Sets all four flag bits; SetFlags later masks values to the same four bits.
            flags(instance, 0b1111);
        }
        catch
        {
            // Destroy runs before the library is freed because the destroy function lives in that
            // library.
            if (instance != nint.Zero) destroy(instance);
            NativeLibrary.Free(library);
            throw;
        }
        finally
        {
            foreach (var pin in pins) if (pin.IsAllocated) pin.Free();
            if (auth != nint.Zero) Marshal.FreeHGlobal(auth);
            if (engine != nint.Zero) Marshal.FreeHGlobal(engine);
        }
    }

    /// <summary>
    /// A zero instance marks a disposed host; every owner and control path checks it first.
    /// </summary>
    private void Alive() => ObjectDisposedException.ThrowIf(instance == nint.Zero, this);

    // Forces JIT/prestub publication while the caller constructs reusable
    // arrays. Retaining the delegate instances keeps the prepared stubs live.
    internal void PrepareAudioCalls()
    {
        // Runs as a control call, so it throws if invoked on the audio owner thread.
        ControlThread();
        foreach (var prepare in new Delegate[] { process, partial, gap, productState, windState, windEvent })
            RuntimeHelpers.PrepareDelegate(prepare);

        // Both probes pass arguments that fail validation before Owner runs, so they exercise the
        // call paths without claiming audio ownership; a probe that does not throw is reported as
        // an error.
        Func<float[], float[], int, int> hostSurface = Process;
        try
        {
            hostSurface([], [], 0);
            throw new InvalidOperationException("Expected invalid empty process.");
        }
        catch (ArgumentOutOfRangeException) { }

        Action<ProductionDiagnostics> observationSurface = PublishDiagnostics;
        try
        {
            observationSurface(null!);
            throw new InvalidOperationException("Expected invalid empty diagnostics.");
        }
        catch (ArgumentNullException) { }
    }

    /// <summary>
    /// Control calls are rejected on the audio owner thread; before any owner exists audioOwner is
    /// zero, and managed thread ids are positive, so every thread passes.
    /// </summary>
    private void ControlThread()
    {
        Alive();
        if (Environment.CurrentManagedThreadId == Volatile.Read(in audioOwner)) throw new InvalidOperationException("Control API on audio owner.");
    }
    /// <summary>
    /// The first caller atomically claims ownership by swapping its thread id into a zero
    /// audioOwner; later calls succeed only from that same thread, and all fail once AudioStopped
    /// has run.
    /// </summary>
    private void Owner()
    {
        Alive();
        if (Volatile.Read(in stopped) != 0) throw new InvalidOperationException("Audio already joined.");
        int id = Environment.CurrentManagedThreadId;
        int seen = Interlocked.CompareExchange(ref audioOwner, id, 0);
        if (seen != 0 && seen != id) throw new InvalidOperationException("Requires one fixed audio owner.");
    }
    public unsafe int Process(float[] input, float[] output, int frames)
    {
        // Validation comes before Owner so a bad call never claims ownership. Buffers are
        // interleaved stereo, so 256 frames need at least 512 floats in each array; frames must be
        // 1..4096.
        if (frames is < 1 or > 4096 || input.Length < frames * 2 || output.Length < frames * 2) throw new ArgumentOutOfRangeException(nameof(frames));
        Owner();
        // The in-flight counter lets AudioStopped refuse to proceed while a native call is
        // running.
        Interlocked.Increment(ref inProcess);
        try
        {
            long start = Stopwatch.GetTimestamp();
            int rc;
            fixed (float* inPtr = input, outPtr = output)
                rc = process(instance, inPtr, outPtr, (uint)frames);
            // A negative native result is returned as is; otherwise Observe may replace it with -1
            // when a state read fails.
            return rc < 0 ? rc : Observe(start, rc, Stopwatch.GetTimestamp() - start);
        }
        finally { Interlocked.Decrement(ref inProcess); }
    }

    /// <summary>
    /// Reads product and wind state after each successful process call, records them in the debug
    /// state, updates recognition timing, polls wind events and queues a snapshot stamped with the
    /// observation time.
    /// </summary>
    private int Observe(long began, int rc, long nativeTicks)
    {
        var state = new ProductAbi.State { Size = 96, Schema = 1 };
        var wind = new ProductAbi.WindState { Size = 96, Schema = 1 };
        if (productState(instance, ref state, 96) != 0 || windState(instance, ref wind, 96) != 0) return -1;
        debugOwnerState = new BetaOwnerState(
            state.ProcessedFrames, state.Adopted.Sequence, state.EffectiveFlags,
            wind.Known != 0, wind.Resource, wind.Family, wind.Locked != 0, wind.Confidence,
            wind.Wet, wind.FirstCancelInputFrame, wind.FirstCancelOutputFrame, true,
            state.Adopted.Master, state.Adopted.Wind, state.Adopted.Enhancement, state.Adopted.Loud,
            state.AppliedFrame, state.HasApplied, wind.EventsDropped, nativeTicks);
        // Bit value 2 of the effective flags is treated as the recognition request; clearing it
        // resets both timestamps, so the next request starts a new measurement.
        bool recognitionRequested = (state.EffectiveFlags & 2U) != 0;
        if (!recognitionRequested) recognitionStart = firstLock = 0;
        else if (recognitionStart == 0) recognitionStart = began;
        long observed = Stopwatch.GetTimestamp();
        // Events from the previous callback that were not yet published or taken are discarded
        // here.
        eventCount = eventRead = 0;
        // At most eight events are drained per callback; a poll result of 0 ends the loop, and a
        // negative one returns -1 with the events gathered so far still counted.
        for (int i = 0; i < events.Length; i++)
        {
            var ev = new ProductAbi.WindEvent { Size = 64, Schema = 1 };
            var polled = windEvent(instance, ref ev, 64);
            if (polled < 0) return -1;
            if (polled == 0) break;
            events[eventCount++] = ev;
            if (recognitionRequested && ev.Locked != 0 && firstLock == 0) firstLock = observed;
        }
        // A wind state that is already locked also sets firstLock, covering locks reported without
        // an event in this callback.
        if (recognitionRequested && wind.Known != 0 && wind.Locked != 0 && firstLock == 0) firstLock = observed;
        snapshots.Put(new ProductSnapshot(observed, recognitionStart, firstLock, state, wind));
        return rc;
    }

    /// <summary>
    /// Forwards the events gathered by the latest Observe; the null check precedes Owner so the
    /// probe in PrepareAudioCalls does not claim ownership.
    /// </summary>
    public void PublishDiagnostics(ProductionDiagnostics diagnostics)
    {
        ArgumentNullException.ThrowIfNull(diagnostics);
        Owner();
        for (int i = 0; i < eventCount; i++)
        {
            var ev = events[i];
            // An OutputFrame of ulong.MaxValue is passed as -1 with the has-output flag false;
            // other values above long.MaxValue make the checked cast throw.
            diagnostics.NativeWindLock(
                ev.OutputFrame == ulong.MaxValue ? -1 : checked((long)ev.OutputFrame),
                ev.Locked != 0, ev.Resource, (int)ev.Reason,
                ev.Family, ev.EventsDropped, ev.OutputFrame != ulong.MaxValue,
                ev.InputFrame, ev.Sequence, false);
        }
        // Clearing the count also leaves nothing for TryTakeWindEvent until the next callback.
        eventCount = 0;
    }

    // Diagnostic-only counters below have the same callback-owner constraint.
    public uint PartialFrames { get { Owner(); return partial(instance); } }
    /// <summary>
    /// Only the low four bits reach the native call; for example 0x1F is sent as 0xF.
    /// </summary>
    internal void SetFlags(uint value) { Owner(); flags(instance, value & 15u); }
    /// <summary>
    /// Returns the events from the latest callback one at a time in poll order, then false until
    /// Observe refills the buffer.
    /// </summary>
    internal bool TryTakeWindEvent(out ProductAbi.WindEvent value)
    {
        Owner();
        if (eventRead >= eventCount) { value = default; return false; }
        value = events[eventRead++];
        return true;
    }
    public int NotifyInputGap(ulong frames) { Owner(); return gap(instance, frames); }

    /// <summary>
    /// Validates, submits through the publisher and stores the receipt that Project later compares
    /// against snapshot sequences.
    /// </summary>
    public ControlReceipt Configure(ProductionControls value)
    {
        lock (control)
        {
            ControlThread();
            return receipt = controls.Submit(value.Validate());
        }
    }
    private ControlReceipt receipt;
    /// <summary>
    /// Reads a NUL-terminated ASCII id from a 256-byte buffer filled by the native side.
    /// </summary>
    public string DeviceId()
    {
        lock (control)
        {
            ControlThread();
            var bytes = new byte[256];
            unsafe { fixed (byte* ptr = bytes) Check(deviceId(instance, ptr, (uint)bytes.Length)); }
            // IndexOf gives -1 when no terminator was written and 0 for an empty id, and both are
            // rejected; for "dev1\0" len is 4.
            int len = Array.IndexOf(bytes, (byte)0);
            if (len < 1) throw new InvalidDataException("Device id must terminate.");
            return Encoding.ASCII.GetString(bytes, 0, len);
        }
    }

    public byte[] DevicePublic()
    {
        lock (control)
        {
            ControlThread();
            uint required;
            // Queries the needed size with a null buffer first, then fills a buffer of exactly
            // that size; a size change between the two calls throws.
            unsafe { Check(devicePublic(instance, null, 0, out required)); }
            var bytes = new byte[required];
            unsafe { fixed (byte* ptr = bytes) Check(devicePublic(instance, ptr, required, out required)); }
            if (required != bytes.Length) throw new InvalidDataException("Device public key length changed.");
            return bytes;
        }
    }

    public byte[] SignDigest(byte[] digest)
    {
        // The digest must be 32 bytes; the native side writes into a 64-byte signature buffer,
        // which is returned whole.
        if (digest.Length != 32) throw new ArgumentException("SHA-256 digest required.");
        lock (control)
        {
            ControlThread();
            var signature = new byte[64];
            unsafe { fixed (byte* d = digest, s = signature) Check(sign(instance, d, s, (uint)signature.Length)); }
            return signature;
        }
    }

    /// <summary>
    /// Native code fills a 32-byte nonce and returns a request id, which together form the
    /// challenge; the observer then receives a fresh projection.
    /// </summary>
    public LeaseChallenge Begin()
    {
        lock (control)
        {
            ControlThread();
            var nonce = new byte[32];
            ulong request;
            unsafe { fixed (byte* ptr = nonce) Check(begin(instance, ptr, (uint)nonce.Length, out request)); }
            DebugAuthorization();
            return new(request, nonce);
        }
    }

    public object? DebugIdentity { get; private set; }

    public Action<HostProjection>? DebugAuthorizationObserver { private get; set; }

    /// <summary>
    /// Invoked after each authorization call while the control lock is held; Project takes the same
    /// lock again, which lock allows on the same thread.
    /// </summary>
    private void DebugAuthorization() => DebugAuthorizationObserver?.Invoke(Project());

    public void Bind(ulong user, string sessionHash)
    {
        // Requires exactly 64 lowercase hex characters; the string is sent with an appended NUL as
        // a C string.
        if (sessionHash.Length != 64 || Array.Exists(sessionHash.ToCharArray(), c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new ArgumentException("Lowercase SHA-256 session hash required.");
        lock (control)
        {
            ControlThread();
            unsafe { fixed (byte* ptr = Encoding.ASCII.GetBytes(sessionHash + "\0")) Check(bind(instance, user, ptr)); }
            DebugAuthorization();
        }
    }

    public int Accept(ulong request, string credential)
    {
        // Accepts 1..32768 ASCII characters; the bytes go with an explicit length and no
        // terminator, and the native result is returned rather than checked.
        if (credential.Length is < 1 or > 32768 || Array.Exists(credential.ToCharArray(), c => c > 0x7f)) throw new ArgumentException("ASCII credential STRING required.");
        lock (control)
        {
            ControlThread();
            var bytes = Encoding.ASCII.GetBytes(credential);
            int rc;
            unsafe { fixed (byte* ptr = bytes) rc = accept(instance, request, ptr, (uint)bytes.Length); }
            DebugAuthorization();
            return rc;
        }
    }

    /// <summary>
    /// Reports a failure for the request with revoked encoded as 1 or 0, returning the native
    /// result unchecked.
    /// </summary>
    public int Failure(ulong request, bool revoked)
    {
        lock (control)
        {
            ControlThread();
            var rc = failure(instance, request, revoked ? 1U : 0);
            DebugAuthorization();
            return rc;
        }
    }

    /// <summary>
    /// Any nonzero status counts as failure, and the code is included in the message.
    /// </summary>
    private static void Check(int rc) { if (rc != 0) throw new InvalidOperationException("Control call failed: " + rc); }

    /// <summary>
    /// Must run after the audio thread has finished: it fails while a Process call is in flight,
    /// and once set it makes every owner method throw.
    /// </summary>
    public void AudioStopped()
    {
        lock (control)
        {
            Alive();
            if (Volatile.Read(in inProcess) != 0) throw new InvalidOperationException("Join audio before stopping host.");
            Volatile.Write(ref stopped, 1);
        }
    }

    /// <summary>
    /// Repeated calls return once instance is zero. If an audio owner was ever claimed,
    /// AudioStopped must have run first; the instance is destroyed before its library is freed.
    /// </summary>
    public void Dispose()
    {
        lock (control)
        {
            if (instance == nint.Zero) return;
            if (audioOwner != 0 && stopped == 0) throw new InvalidOperationException("Join audio before host destruction.");
            destroy(instance); instance = nint.Zero; NativeLibrary.Free(library);
        }
    }

    /// <summary>
    /// Resolves a named export and wraps it in a delegate of type T; NativeLibrary.GetExport throws
    /// if the name is missing.
    /// </summary>
    private T Export<T>(string name) where T : Delegate => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));
}
