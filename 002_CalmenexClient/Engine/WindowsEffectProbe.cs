/*
 * Probes Windows audio effect state for an endpoint and always returns an EffectObservation, never
 * an exception. The spatial probe activates a Windows Runtime factory by class name, then calls
 * interface methods through raw vtable slots. It turns the returned format string into a tri-state
 * result with a reason code. The loudness probe decides from the OS build alone.
 */
using System.Globalization; using System.Runtime.InteropServices;
namespace Calmenex.Engine;
internal static class WindowsEffectProbe {
    internal const int AudioEffectsManagerMinimumBuild = 22000;
    [DllImport("combase.dll")] private static extern int RoInitialize(uint type); [DllImport("combase.dll")] private static extern void RoUninitialize(); [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(string text, uint length, out nint value); [DllImport("combase.dll")] private static extern int WindowsDeleteString(nint value); [DllImport("combase.dll")] private static extern nint WindowsGetStringRawBuffer(nint value, out uint length); [DllImport("combase.dll")] private static extern int RoGetActivationFactory(nint name, ref Guid iid, out nint factory);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int GetString(nint self, out nint value);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate int StringObject(nint self, nint text, out nint value);
    /// <summary>
    /// The object's first word points to its vtable, and the entry at the slot index is bound as a
    /// delegate of type T.
    /// </summary>
    private static T Method<T>(nint self, int slot) where T : Delegate { var vtable = Marshal.ReadIntPtr(self); var pointer = Marshal.ReadIntPtr(vtable, slot * nint.Size); return Marshal.GetDelegateForFunctionPointer<T>(pointer); }
    /// <summary>
    /// Negative HRESULTs are failures and become managed exceptions.
    /// </summary>
    private static void Check(int rc) { if (rc < 0) Marshal.ThrowExceptionForHR(rc); }
    /// <summary>
    /// Each created HSTRING must be freed with WindowsDeleteString; ReadSpatial does this in its
    /// finally block.
    /// </summary>
    private static nint HString(string value) { Check(WindowsCreateString(value, (uint)value.Length, out var result)); return result; }
    /// <summary>
    /// A failure becomes an unknown result whose reason holds the exception type and its HRESULT as
    /// eight hex digits.
    /// </summary>
    public static EffectObservation Spatial(string endpoint) { try { return ReadSpatial(endpoint); } catch (Exception error) { EnvironmentReadTrace.Caught(error); return new(null, error.GetType().Name + ":" + error.HResult.ToString("X8"), null); } }
    private static EffectObservation ReadSpatial(string endpoint) {
        int init = RoInitialize(1); nint className = 0, endpointString = 0, factory = 0, configuration = 0, text = 0;
        try {
            // One specific failure code from RoInitialize is tolerated. Because init stays
            // negative, the finally block then skips RoUninitialize.
            if (init < 0 && init != unchecked((int)0x80010106)) Check(init);
            className = HString("Windows.Media.Audio.SpatialAudioDeviceConfiguration"); endpointString = HString(endpoint); Guid iid = new("3ec37f7b-936d-4e04-9728-2827d9f758c4"); Check(RoGetActivationFactory(className, ref iid, out factory));
            // The raw buffer belongs to the text HSTRING, so it is copied into a managed string
            // before the finally block deletes it.
            Check(Method<StringObject>(factory, 6)(factory, endpointString, out configuration)); Check(Method<GetString>(configuration, 9)(configuration, out text)); uint length; string guid = Marshal.PtrToStringUni(WindowsGetStringRawBuffer(text, out length), (int)length) ?? "";
            // Empty text reports false. Text that parses as a GUID reports active_spatial_format,
            // and anything else is unknown with the text kept.
            if (guid.Length == 0) return new(false, "active_format_empty", guid); return Guid.TryParse(guid, out var value) ? new(value != Guid.Empty, "active_spatial_format", guid) : new(null, "unrecognized_active_format", guid);
        } finally { if (text != 0) WindowsDeleteString(text); if (configuration != 0) Marshal.Release(configuration); if (factory != 0) Marshal.Release(factory); if (endpointString != 0) WindowsDeleteString(endpointString); if (className != 0) WindowsDeleteString(className); if (init >= 0) RoUninitialize(); }
    }
    public static EffectObservation Loudness(string endpoint) => LoudnessForVersion(Environment.OSVersion.Version);
    /// <summary>
    /// Build numbers are compared, e.g. 10.0.19045 gives unsupported while 10.0.22631 gives the
    /// skipped reason. Both leave the result unknown.
    /// </summary>
    internal static EffectObservation LoudnessForVersion(Version version) => new(null, version.CompareTo(new Version(10, 0, AudioEffectsManagerMinimumBuild)) < 0 ? "IAudioEffectsManager_unsupported_os" : "initialized_stream_probe_skipped", null);
}
