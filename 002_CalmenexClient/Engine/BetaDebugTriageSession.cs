/*
 * Holds a per-owner engine snapshot as an immutable value, plus a mutable session record that
 * gathers event, incident, control, authorization and environment entries, with an omission
 * counter for each list.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Calmenex.PublicApi;

namespace Calmenex.Engine;
/// <summary>
/// The frame, cancel and tick fields default to ulong.MaxValue or -1 instead of zero, so a real
/// zero reading stays distinct from one never supplied.
/// </summary>
readonly record struct BetaOwnerState(ulong InputEndFrame, uint Sequence, uint EffectiveFlags,
    bool WindKnown = false, ulong Resource = 0, ulong Family = 0, bool Locked = false,
    float Confidence = 0, float Wet = 0, ulong FirstCancelInput = ulong.MaxValue,
    ulong FirstCancelOutput = ulong.MaxValue, bool ControlsKnown = false, uint Master = 0, uint Wind = 0,
    uint Enhancement = 0, uint Loud = 0, ulong AppliedFrame = ulong.MaxValue, uint HasApplied = 0,
    ulong NativeEventDrops = 0, long NativeTicks = -1);

sealed class BetaDebugTriageSession {
    internal ProductionDiagnostics ReadDiagnostics;
    /// <summary>
    /// Each session gets a new GUID, formatted with "n" as 32 hex digits without hyphens.
    /// </summary>
    public string Id = Guid.NewGuid().ToString("n"), EngineHash;
    public string? ReferenceHash;
    public JsonArray References = [];
    public readonly List<JsonObject> Events = [], Incidents = [], Controls = [], Authorization = [],
        Environment = [];
    /// <summary>
    /// These nullable fields stay null until a value is recorded, unlike the zero-initialised
    /// counters below.
    /// </summary>
    public ulong? FirstLock, FirstLockResource, FirstCancel, FirstCancelResource, Selected, LastInput;
    public long Losses, Slow, EventOmitted, IncidentOmitted, ControlOmitted, AuthorizationOmitted,
        EnvironmentOmitted, RouteDropped;
    public ulong NativeDrops;
    public bool? Locked;
    public long ConcealEnd = -1, WorstDspTicks = -1;
    public uint? Sequence, Flags;
    public readonly Dictionary<ulong, bool> Locks = [];
    public HostState? LastAuthorization;
    public bool OwnerObserved;
}
