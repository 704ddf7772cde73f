/*
 * Defines the control settings sent to an audio host and turns them into a bit mask. It also holds
 * the receipt for a configuration request, a snapshot of host state and the interface an audio
 * host implements. Debug hooks on the interface have defaults that do nothing.
 */
namespace Calmenex.Engine;

internal readonly record struct ProductionControls(bool Master, bool Wind, BoostStep Boost, ProtectionStep Protection)
{
    /// <summary>
    /// All effects are off, so DesiredFlags is 0.
    /// </summary>
    public static ProductionControls Safe => new(false, false, BoostStep.Off, ProtectionStep.Off);
    public ProductionControls Validate()
    {
        // Rejects enum values outside their declared members, such as ones cast from raw integers,
        // and returns the unchanged value so calls can chain.
        if (!Enum.IsDefined(Boost) || !Enum.IsDefined(Protection)) throw new ArgumentOutOfRangeException(nameof(Boost));
        return this;
    }
    /// <summary>
    /// Wind sets 2, any Boost but Off sets 1 and any Protection but Off sets 4. Bit 8 is set only
    /// when Master is on and at least one effect is on. For example, Master with Wind alone gives
    /// 2|8 = 10, and Master alone gives 0.
    /// </summary>
    public uint DesiredFlags => (Wind ? 2u : 0u) |
        (Boost != 0 ? 1u : 0u) |
        (Protection != 0 ? 4u : 0u) |
        (Master && (Wind || Boost != 0 || Protection != 0) ? 8u : 0u);
    public bool LowCut60Hz => (DesiredFlags & 8u) != 0;
}

internal readonly record struct ControlReceipt(long Sequence, ProductionControls Requested, bool Applied, string Reason,
    bool Submitted = false);

internal readonly record struct HostProjection(
    HostState Authorization,
    uint RequestedFlags,
    bool ControlsApplied,
    bool? WindLocked,
    string? Problem,
    WindRecognitionStatus Recognition = default,
    uint AppliedControlSequence = 0,
    long OwnerStateDrops = 0,
    ulong NativeEventDrops = 0,
    bool WindDiagnosticsAvailable = false,
    uint EffectiveFlags = 0
)
{
    /// <summary>
    /// The message says the server can't be reached and the sound effects are paused; it is given
    /// only when Disconnected.
    /// </summary>
    public string? PauseMessage => Authorization == HostState.Disconnected ? "暂时无法连接服务器，音效已暂停" : null;
}

internal readonly record struct HostReference(ulong ResourceId, ulong FamilyId, uint Source, float[] Pcm);

internal readonly record struct LeaseChallenge(ulong RequestId, byte[] Nonce);

internal interface IHostAudio : IDisposable
{
    int LatencyFrames { get; }
    int Process(float[] input, float[] output, int frames);
    uint PartialFrames { get; }
    int NotifyInputGap(ulong frames);
    HostProjection Project();
    ControlReceipt Configure(ProductionControls value);
    void AudioStopped();
    /// <summary>
    /// Hosts that don't supply these debug members get a fixed owner state, no identity, an
    /// observer setter that discards its value and a PublishDiagnostics that does nothing.
    /// </summary>
    public BetaOwnerState DebugOwnerState => new(ulong.MaxValue, 0u, 0u, false, 0ul, 0ul, false, 0f, 0f, ulong.MaxValue, ulong.MaxValue, false, 0u, 0u, 0u, 0u, ulong.MaxValue, 0u, 0ul, -1L);
    public object? DebugIdentity => null;
    public Action<HostProjection>? DebugAuthorizationObserver { set { } }

    public void PublishDiagnostics(ProductionDiagnostics diagnostics) { }
}
