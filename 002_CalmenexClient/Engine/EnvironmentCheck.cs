/*
 * Builds a read-only diagnostic report on the virtual cable playback endpoint and the headphone
 * endpoint. Read resolves both endpoints through the Windows Core Audio enumerator: it uses the
 * given IDs, or falls back to scanning active render devices for a supported cable and to the
 * default multimedia device for headphones. ReadEndpoint turns each device into an
 * EndpointEnvironment through the shared Hints reader. Evaluate then grades the pair into coded
 * issues. Each opened device is disposed either in Read's finally block or inside the enumeration
 * iterator.
 */
using System;
using System.Collections.Generic;
using Calmenex.PublicApi;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace Calmenex.Engine;

internal readonly record struct EnvironmentIssue(string Code, CheckState State, string Message);
internal readonly record struct EffectObservation(bool? Enabled, string Reason, string? Value = null);

internal sealed record EndpointEnvironment(string Id, int? Rate, int? Channels, int? Bits,
    string Encoding, CableIdentity.Kind Cable, EffectObservation Spatial, EffectObservation Loudness, string? Error = null);
internal sealed record EnvironmentReport(DateTimeOffset CheckedUtc, bool ReadOnly,
    EndpointEnvironment? Virtual, EndpointEnvironment? Headphones, EnvironmentIssue[] Issues);

internal static class EnvironmentCheck
{
    // Spatial and loudness enhancements are user-owned OS state. Read them, never change them.
    private static readonly EnvironmentHints Hints = new(
        WindowsEffectProbe.Spatial, WindowsEffectProbe.Loudness,
        static id =>
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDevice(id);
            using var client = device.AudioClient;
            var format = client.MixFormat;
            return new EndpointMixFormat(format.SampleRate, format.Channels, format.BitsPerSample,
                format.Encoding.ToString());
        });

    /// <summary>
    /// Either endpoint may be null. A null endpoint adds one missing issue and skips its other
    /// checks, so the issue count varies with which endpoints are present.
    /// </summary>
    public static EnvironmentReport Evaluate(EndpointEnvironment? cable, EndpointEnvironment? headphones)
    {
        var issues = new List<EnvironmentIssue>();
        if (cable is null) issues.Add(new("virtual_missing", CheckState.Problem, "未发现官方 VB-CABLE 或 Hi-Fi Cable。"));
        else
        {
            issues.Add(new("virtual_identity", CableIdentity.Supported(cable.Cable) ? CheckState.Pass : CheckState.Problem,
                "虚拟声卡驱动身份检查。"));
            // The format state is Unknown if the rate or channel count is unread. Otherwise only
            // exactly 48000 Hz with 2 channels passes, so 44100/2 or 48000/6 is a Problem.
            issues.Add(new("virtual_format", cable.Rate is null || cable.Channels is null ? CheckState.Unknown
                : cable.Rate == 48000 && cable.Channels == 2 ? CheckState.Pass : CheckState.Problem,
                "虚拟声卡需要 48kHz、双声道。"));
            Effects(cable, "virtual", ref issues);
        }
        if (headphones is null) issues.Add(new("headphones_missing", CheckState.Problem, "耳机播放端点不可用。"));
        else
        {
            // Headphone format is informational: it passes whenever both rate and channels are
            // known, whatever their values, and the message echoes them.
            issues.Add(new("headphones_format", headphones.Rate is not null && headphones.Channels is not null
                ? CheckState.Pass : CheckState.Unknown,
                $"耳机共享格式：{headphones.Rate}Hz / {headphones.Channels}声道 / {headphones.Bits}位；未修改设置。"));
            // Headphones pass only when their ID is classified as no cable at all, so routing
            // output into a virtual cable is flagged.
            issues.Add(new("headphones_identity", headphones.Cable == CableIdentity.Kind.Other ? CheckState.Pass : CheckState.Problem,
                "输出必须为物理耳机端点。"));
            Effects(headphones, "headphones", ref issues);
        }
        // The report is always marked read-only, because nothing here changes device settings.
        return new(DateTimeOffset.UtcNow, true, cable, headphones, [.. issues]);
    }

    public static EnvironmentReport Read(string? cableId = null, string? headphoneId = null)
    {
        EnvironmentReadTrace.Mark("enumerator.create", "render");
        using var devices = new MMDeviceEnumerator();
        MMDevice? selected = null, speaker = null;
        try
        {
            // An explicit cable ID that fails to resolve or is not Active is dropped, and the scan
            // below runs as if no ID had been given.
            if (cableId is not null)
            {
                EnvironmentReadTrace.Mark("endpoint.resolve", "virtual", cableId);
                try
                {
                    selected = devices.GetDevice(cableId);
                    if (selected.State != DeviceState.Active)
                    {
                        selected.Dispose();
                        selected = null;
                    }
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    EnvironmentReadTrace.Caught(e);
                    selected?.Dispose(); selected = null;
                }
            }

            EndpointEnvironment? selectedEndpoint = null;
            if (selected is null)
            {
                EnvironmentReadTrace.Mark("endpoints.enumerate", "render");
                // SupportedCables is lazy, so Discover's early return at the first 48 kHz stereo
                // match leaves later devices unopened and unread.
                selectedEndpoint = Discover(SupportedCables());
            }

            EnvironmentReadTrace.Mark(headphoneId is null ? "endpoint.default" : "endpoint.resolve", "headphones", headphoneId);
            try
            {
                // A null headphone ID selects the default multimedia render endpoint; a failure
                // here leaves speaker null, which Evaluate reports as missing headphones.
                speaker = headphoneId is null
                    ? devices.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)
                    : devices.GetDevice(headphoneId);
            }
            catch (System.Runtime.InteropServices.COMException e)
            {
                // The configured speaker can disappear between enumeration and read.
                // Report the visible problem instead of tearing down the diagnostic call.
                EnvironmentReadTrace.Caught(e);
            }
            return Evaluate(selected is null ? selectedEndpoint : ReadEndpoint(selected, "virtual"),
                speaker is null ? null : ReadEndpoint(speaker, "headphones"));

            // Each enumerated device is disposed when the iterator resumes after its yield. The
            // yielded EndpointEnvironment has already been read by then, so it does not depend on
            // the live device.
            IEnumerable<EndpointEnvironment> SupportedCables()
            {
                foreach (var device in devices.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
                {
                    using (device)
                    {
                        EnvironmentReadTrace.Mark("endpoint.id", "render");
                        string id = device.ID;
                        EnvironmentReadTrace.Mark("endpoint.cable_identity", "render", id);
                        if (CableIdentity.Supported(CableIdentity.Identify(id)))
                            yield return ReadEndpoint(device, "virtual");
                    }
                    EnvironmentReadTrace.Mark("endpoints.enumerate", "render");
                }
            }
        }
        finally
        {
            selected?.Dispose();
            speaker?.Dispose();
        }
    }
    /// <summary>
    /// Returns the first supported cable at 48000 Hz with 2 channels. Failing that, it returns the
    /// first supported one in any format, or null if there is none. For example, HiFi at 44100/2
    /// followed by VB at 48000/2 yields VB, while HiFi alone yields HiFi.
    /// </summary>
    internal static EndpointEnvironment? Discover(IEnumerable<EndpointEnvironment> candidates)
    {
        // A stale HiFi endpoint can precede the usable VB endpoint in enumeration order.
        // Remember the first device on an unsupported format without selecting it blindly.
        EndpointEnvironment? fallback = null;
        foreach (var candidate in candidates)
        {
            if (!CableIdentity.Supported(candidate.Cable)) continue;
            if (candidate.Rate == 48000 && candidate.Channels == 2) return candidate;
            fallback ??= candidate;
        }
        return fallback;
    }

    /// <summary>
    /// The cable kind comes only from the endpoint ID string; format and effect data come from
    /// Hints.
    /// </summary>
    private static EndpointEnvironment ReadEndpoint(MMDevice device, string role)
    {
        EnvironmentReadTrace.Mark("endpoint.id", role);
        string id = device.ID;
        EnvironmentReadTrace.Mark("endpoint.cable_identity", role, id);
        var cable = CableIdentity.Identify(id);
        EnvironmentReadTrace.Mark("endpoint.hints", role, id);
        return Hints.Read(id, role, cable);
    }

    private static void Effects(EndpointEnvironment endpoint, string prefix, ref List<EnvironmentIssue> issues)
    {
        Effect(issues, "spatial_audio", endpoint.Spatial);
        Effect(issues, "loudness_equalizer", endpoint.Loudness);
        // Enabled maps as follows: false passes, null is Unknown with the probe's reason appended,
        // and true is a Problem asking the user to turn the effect off manually. Issue codes take
        // the form prefix_type, such as virtual_spatial_audio.
        void Effect(List<EnvironmentIssue> target, string type, EffectObservation effect)
        {
            target.Add(new(prefix + "_" + type,
                effect.Enabled is null ? CheckState.Unknown : effect.Enabled == false ? CheckState.Pass : CheckState.Problem,
                effect.Enabled == false ? type + " 当前关闭。" : effect.Enabled == null ? type + " 状态无法客观确认：" + effect.Reason : "请手动关闭 " + type + "，当前已开启。"));
        }
    }
}
