/*
 * Collects diagnostic state for each audio session, plus counters for the whole run, under one
 * lock, and renders it all as a single triage JSON object. Begin opens a session from an identity
 * object and an environment report, keeping at most 32 sessions. Requested, Projection, Audio,
 * Event, Supply and the counter setters then append rows to bounded timelines or update counters
 * as notifications arrive. Callback, underrun, silence and route-drop counters live on this object
 * and span all sessions, while lock, incident and control history lives on each session. Snapshot
 * reads everything under the same lock and deep-clones stored rows, so the returned tree shares no
 * nodes with the live timelines.
 */
namespace Calmenex.Engine;

using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

internal sealed class BetaDebugTriage {
  /// <summary>
  /// Every internal entry point takes this lock, so row appends, counter updates and Snapshot never
  /// interleave; Diagnostics and Environment run only while it is already held.
  /// </summary>
  readonly object gate = new();
  readonly List<BetaDebugTriageSession> sessions = [];
  /// <summary>
  /// Caps each session timeline. Once a list holds this many rows, Add drops the oldest and bumps
  /// that timeline's omitted counter.
  /// </summary>
  const int Limit = 4096;
  /// <summary>
  /// These counters span the whole run and are never reset by Begin, so they accumulate across
  /// every session.
  /// </summary>
  long callbacks, callbackOverruns, worstCallbackTicks, underruns, silenceBytes;
  long sessionsOmitted, routeRowsDropped;
  /// <summary>
  /// Stays null until CaptureOverflows is first called, so an unsampled value is reported as null
  /// rather than zero.
  /// </summary>
  long? captureOverflows;
  /// <summary>
  /// Set by any Supply call, whatever its kind; Diagnostics requires it before treating supply
  /// counters as complete.
  /// </summary>
  bool supplyObserved;

  /// <summary>
  /// Reads identity through its JSON serialization, so property lookups are case-sensitive on the
  /// serialized names. The id is kept only if it parses as a 32-digit GUID in "N" format. With one
  /// reference, the reference hash is that entry's normalized sha256. With several, it is the
  /// lowercase SHA-256 of the serialized references array. With none, it is left unset. The
  /// references element must be an array, because AsArray and GetArrayLength require one.
  /// </summary>
  internal BetaDebugTriageSession Begin(object? identity, EnvironmentReport? environment) {
    lock (gate) {
    var session = new BetaDebugTriageSession();
    if (identity is not null) {
      var element = JsonSerializer.SerializeToElement(identity);
      if (element.TryGetProperty("audioSessionId", out var id) &&
          Guid.TryParseExact(id.GetString(), "N", out _)) session.Id = id.GetString();
      if (element.TryGetProperty("EngineSha256", out var engine))
        session.EngineHash = Hash(engine.GetString());
      if (element.TryGetProperty("references", out var references)) {
        session.References = JsonNode.Parse(references.GetRawText())!.AsArray();
        if (references.GetArrayLength() == 1)
          session.ReferenceHash = Hash(references[0].GetProperty("sha256").GetString());
        else if (references.GetArrayLength() > 1)
          session.ReferenceHash = Convert.ToHexString(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(references))).ToLowerInvariant();
      }
    }
    // Evicts the oldest session once 32 are kept, counting each eviction in sessionsOmitted; a
    // caller still holding an evicted session can keep updating it, but Snapshot no longer lists
    // it.
    if (sessions.Count == 32) {
      sessions.RemoveAt(0);
      sessionsOmitted++;
    }
    sessions.Add(session);
    Environment(session, environment);
    return session;
    }
  }

  /// <summary>
  /// Accepts only a 64-character hex string and lowercases it, since Uri.IsHexDigit allows both
  /// cases; a 63-character or non-hex value gives null.
  /// </summary>
  static string? Hash(string? value) => value?.Length == 64 &&
    value.All(Uri.IsHexDigit) ? value.ToLowerInvariant() : null;

  /// <summary>
  /// Works as a ring buffer over a List: with Limit 4096, the 4097th row removes row 0 and sets
  /// omitted to 1, keeping the newest 4096.
  /// </summary>
  static void Add(List<JsonObject> rows, JsonObject row, ref long omitted) {
    if (rows.Count == Limit) {
      rows.RemoveAt(0);
      omitted++;
    }
    rows.Add(row);
  }

  /// <summary>
  /// A null frame is written as a JSON null, and the wall time uses the round-trip "O" format.
  /// </summary>
  static JsonObject Row(BetaDebugTriageSession s, string phase, ulong? frame = null) => new() {
    ["audioSessionId"] = s.Id,
    ["phase"] = phase,
    ["inputFrame"] = frame,
    ["observedUtc"] = DateTime.UtcNow.ToString("O")
  };

  /// <summary>
  /// Boost is a step count turned into decibels, e.g. 2 gives "+6 dB". Loudness codes 0 to 4 map to
  /// names and any larger code to "unknown". The effects object repeats each choice as a nonzero
  /// test.
  /// </summary>
  static void Choices(
    JsonObject row, uint master, uint wind, uint boost, uint loud) {
    row["environmentEnabled"] = wind != 0;
    row["overallGainLevel"] = boost == 0 ? "off" : "+" + (boost * 3) + " dB";
    row["loudnessLevel"] = loud switch {
      0 => "off", 1 => "light", 2 => "medium", 3 => "strong", 4 => "medium_strong", _ => "unknown"
    };
    row["measurementMode"] = "peak";
    row["effects"] = new JsonObject {
      ["master"] = master != 0, ["wind"] = wind != 0, ["enhancement"] = boost != 0, ["loudness"] = loud != 0
    };
  }

  internal void Requested(BetaDebugTriageSession s, ControlReceipt receipt) {
    lock (gate) {
    var row = Row(s, "requested");
    row["accepted"] = receipt.Submitted;
    row["nativeSequence"] = receipt.Sequence;
    row["monotonicTimestamp"] = Stopwatch.GetTimestamp();
    var r = receipt.Requested;
    // Boost is divided by 3 so that Choices, which multiplies by 3, reports the same decibels: 9
    // gives step 3 and "+9 dB", while 4 truncates to step 1 and "+3 dB".
    Choices(row, r.Master ? 1u : 0u, r.Wind ? 1u : 0u, (uint)r.Boost / 3, (uint)r.Protection);
    Add(s.Controls, row, ref s.ControlOmitted);
    }
  }

  internal void Projection(BetaDebugTriageSession s, HostProjection projection) {
    lock (gate) {
    // Records a row only when the authorization state differs from the last one recorded for this
    // session, so a repeat with the same state but different EffectiveFlags adds nothing.
    if (s.LastAuthorization == projection.Authorization) return;
    s.LastAuthorization = projection.Authorization;
    // Active, Original and Expired map to their own labels and every other state to "paused";
    // reason and nativeState both come from the enum name.
    var row = new JsonObject {
      ["audioSessionId"] = s.Id,
      ["state"] = projection.Authorization switch {
        HostState.Active => "effective",
        HostState.Original => "original",
        HostState.Expired => "expired",
        _ => "paused"
      },
      ["reason"] = projection.Authorization.ToString().ToLowerInvariant(),
      ["nativeState"] = projection.Authorization.ToString(),
      ["monotonicTimestamp"] = Stopwatch.GetTimestamp(),
      ["clockFrequency"] = Stopwatch.Frequency,
      ["effectiveFlags"] = projection.EffectiveFlags
    };
    Add(s.Authorization, row, ref s.AuthorizationOmitted);
    }
  }

  /// <summary>
  /// A null session is ignored before taking the lock. A frame of ulong.MaxValue means unknown
  /// throughout, and Known turns it into null. NativeEventDrops is merged with Max, so the largest
  /// value seen is kept, and a negative NativeTicks leaves the worst DSP time untouched.
  /// </summary>
  internal void Audio(
    BetaDebugTriageSession? s, in BetaAudioMetadata metadata, in BetaOwnerState state) {
    if (s is null) return;
    lock (gate) {
    if (state.InputEndFrame != ulong.MaxValue) s.OwnerObserved = true;
    s.LastInput = Known(state.InputEndFrame);
    s.NativeDrops = Math.Max(s.NativeDrops, state.NativeEventDrops);
    if (state.NativeTicks >= 0)
      s.WorstDspTicks = Math.Max(s.WorstDspTicks, state.NativeTicks);
    if (state.WindKnown) {
      s.Selected = state.Resource;
      s.Locked = state.Locked;
    }
    // The first-cancel anchor is set once, at the first known cancel frame, and later cancels
    // never move it.
    if (s.FirstCancel is null && state.FirstCancelInput != ulong.MaxValue) {
      s.FirstCancel = state.FirstCancelInput;
      s.FirstCancelResource = state.Resource;
    }
    // Adds a control row only when the sequence or flags changed since the last one recorded. The
    // phase is "adopted" for a new sequence and "observed" when only the flags moved. Storing both
    // afterwards suppresses duplicate rows.
    if (state.ControlsKnown && (s.Sequence != state.Sequence || s.Flags != state.EffectiveFlags)) {
      var row = Row(
        s,
        s.Sequence == state.Sequence ? "observed" : "adopted",
        Known(state.AppliedFrame));
      row["accepted"] = state.HasApplied != 0;
      row["nativeSequence"] = state.Sequence;
      row["effectiveFlags"] = state.EffectiveFlags;
      row["hostInputEndFrame"] = Known(state.InputEndFrame);
      Choices(row, state.Master, state.Wind, state.Enhancement, state.Loud);
      Add(s.Controls, row, ref s.ControlOmitted);
      s.Sequence = state.Sequence;
      s.Flags = state.EffectiveFlags;
    }
    }
  }

  /// <summary>
  /// A wind-lock event counts as a loss only when that resource was last recorded as locked and is
  /// now unlocked. For example, the states true, false, false give Losses 1, and an unlock with no
  /// earlier lock counts nothing.
  /// </summary>
  internal void Event(BetaDebugTriageSession? s, in DiagnosticRow row) {
    if (s is null) return;
    lock (gate) {
    if (row.Kind == DiagnosticKind.WindLock && row.Locked is bool locked) {
      s.NativeDrops = Math.Max(s.NativeDrops, row.NativeEventDrops);
      var had = s.Locks.TryGetValue(row.Resource, out var before) && before;
      s.Locks[row.Resource] = locked;
      if (had && !locked) s.Losses++;
      s.Selected = row.Resource;
      s.Locked = locked;
      // The first-lock anchor is set once, at the first locked event with a known input frame.
      if (locked && s.FirstLock is null && row.InputFrame != ulong.MaxValue) {
        s.FirstLock = row.InputFrame;
        s.FirstLockResource = row.Resource;
      }
      var rowObject = new JsonObject {
        ["audioSessionId"] = s.Id,
        ["locked"] = locked,
        ["resourceId"] = row.Resource,
        ["inputFrame"] = Known(row.InputFrame),
        ["nativeSequence"] = Known(row.NativeSequence),
        ["reason"] = "native_event",
        ["reasonCode"] = row.Result,
        ["observedUtc"] = AudioClock.Utc(row.Timestamp).ToString("O"),
        ["syntheticFixture"] = row.SyntheticEvent
      };
      Add(s.Events, rowObject, ref s.EventOmitted);
    }
    // A block of 20 ms or more raises the session's slow count whether or not the incident row
    // below survives rotation.
    if (row.Kind == DiagnosticKind.Block && AudioClock.Ms(row.Ticks) >= 20) s.Slow++;
    // The callback count spans all sessions, so the callbackSequence in an incident is a run-wide
    // ordinal.
    if (row.Kind == DiagnosticKind.Callback) {
      callbacks++;
      worstCallbackTicks = Math.Max(worstCallbackTicks, row.Ticks);
      if (AudioClock.Ms(row.Ticks) > row.BudgetMs) callbackOverruns++;
    }
    var slowBlock = row.Kind == DiagnosticKind.Block && AudioClock.Ms(row.Ticks) >= 20;
    var overrun = row.Kind == DiagnosticKind.Callback &&
      AudioClock.Ms(row.Ticks) > row.BudgetMs;
    // A deadline of zero or below means none was supplied, so the callback cannot be late.
    var lateCallback = row.Kind == DiagnosticKind.Callback && row.DeadlineQpc > 0 &&
      row.Timestamp > row.DeadlineQpc;
    // Rows that are not slow blocks, overruns or late callbacks update counters only and produce
    // no incident.
    if (!(slowBlock || overrun || lateCallback)) return;
    // The start is derived as the end minus the duration, e.g. timestamp 1000 and 300 ticks give
    // start 700 and end 1000; Diagnostics later uses this span to look up page faults.
    var incident = new JsonObject {
      ["kind"] = slowBlock ? "audio_block" : "render_callback",
      ["audioSessionId"] = s.Id,
      ["inputFrame"] = Known(row.InputFrame),
      ["observedOwnerInputEndFrame"] = s.LastInput,
      ["processorSubmittedFrame"] = slowBlock && row.Frame >= 0 ? row.Frame : null,
      ["callbackSequence"] = slowBlock ? null : callbacks,
      ["wallMs"] = AudioClock.Ms(row.Ticks),
      ["observedUtc"] = AudioClock.Utc(row.Timestamp).ToString("O"),
      ["slow"] = slowBlock,
      ["overrun"] = overrun,
      ["deadlineLate"] = lateCallback,
      ["deadlineQpc"] = row.DeadlineQpc > 0 ? row.DeadlineQpc : null,
      ["lateMs"] = lateCallback ? AudioClock.Ms(row.Timestamp - row.DeadlineQpc) : 0.0,
      ["monotonicStart"] = row.Timestamp - row.Ticks,
      ["monotonicEnd"] = row.Timestamp,
      ["syntheticFixture"] = row.SyntheticEvent
    };
    Add(s.Incidents, incident, ref s.IncidentOmitted);
    }
  }

  /// <summary>
  /// The session is dereferenced for conceal rows, so it must be non-null then. An underrun is
  /// counted when an episode does not start where the previous one ended. If ConcealEnd is 480,
  /// then Frame 960 with 480 Frames starts at 480 and extends the episode, while Frame 2000 starts
  /// at 1520 and counts. Silence adds 8 bytes per frame, so 480 frames add 3840.
  /// </summary>
  internal void Supply(BetaDebugTriageSession? s, in DiagnosticRow row) {
    lock (gate) {
    supplyObserved = true;
    if (row.Kind != DiagnosticKind.Conceal) return;
    if (s!.ConcealEnd != row.Frame - row.Frames) underruns++;
    s.ConcealEnd = row.Frame;
    silenceBytes += (long)row.Frames * 8;
    }
  }

  /// <summary>
  /// Overwrites rather than adds, so total must be the cumulative count.
  /// </summary>
  internal void CaptureOverflows(long total) {
    lock (gate) captureOverflows = total;
  }

  /// <summary>
  /// The session total is cumulative, so only its rise is added to the run count: a previous 5 and
  /// a total of 8 add 3, and a later 4 adds 0 and leaves 5.
  /// </summary>
  internal void RouteDrops(BetaDebugTriageSession s, long total) {
    lock (gate) {
      routeRowsDropped += Math.Max(0, total - s.RouteDropped);
      s.RouteDropped = Math.Max(s.RouteDropped, total);
    }
  }

  static ulong? Known(ulong value) => value == ulong.MaxValue ? null : value;

  /// <summary>
  /// Adds one row per issue. Spatial-audio and loudness-equalizer codes are advisory, so a Problem
  /// becomes "warning" and is never blocking. Codes starting with "virtual_" read the Virtual
  /// endpoint and all others the Headphones one. Any non-advisory state other than Pass, including
  /// unknown ones, is marked blocking.
  /// </summary>
  static void Environment(BetaDebugTriageSession s, EnvironmentReport? report) {
    if (report is null) return;
    foreach (var issue in report.Issues) {
      var advisory = issue.Code.EndsWith("_spatial_audio", StringComparison.Ordinal) ||
        issue.Code.EndsWith("_loudness_equalizer", StringComparison.Ordinal);
      var endpoint = issue.Code.StartsWith("virtual_", StringComparison.Ordinal)
        ? report.Virtual
        : report.Headphones;
      JsonNode? actual = null, recommended = null;
      if (issue.Code.EndsWith("_spatial_audio", StringComparison.Ordinal)) {
        actual = JsonValue.Create(endpoint?.Spatial.Enabled);
        recommended = JsonValue.Create(false);
      } else if (issue.Code.EndsWith("_loudness_equalizer", StringComparison.Ordinal)) {
        actual = JsonValue.Create(endpoint?.Loudness.Enabled);
        recommended = JsonValue.Create(false);
      } else if (issue.Code.EndsWith("_format", StringComparison.Ordinal)) {
        actual = new JsonObject {
          ["sampleRate"] = endpoint?.Rate,
          ["channels"] = endpoint?.Channels,
          ["bits"] = endpoint?.Bits
        };
        // Only the sample rate and channel count have a recommendation; bits are reported but not
        // recommended.
        recommended = new JsonObject { ["sampleRate"] = 48_000, ["channels"] = 2 };
      } else if (issue.Code.EndsWith("_identity", StringComparison.Ordinal)) {
        // Identity checks report the cable value but leave recommended null.
        actual = JsonValue.Create(endpoint?.Cable.ToString());
      }
      var row = new JsonObject {
        ["check"] = issue.Code,
        ["state"] = issue.State switch {
          CheckState.Pass => "pass",
          CheckState.Problem when advisory => "warning",
          CheckState.Problem => "fail",
          _ => "unknown"
        },
        ["actual"] = actual,
        ["recommended"] = recommended,
        ["reason"] = $"{issue.Code}_{issue.State.ToString().ToLowerInvariant()}",
        ["advisory"] = advisory,
        ["blocking"] = !advisory && issue.State != CheckState.Pass,
        ["observedUtc"] = report.CheckedUtc.ToString("O")
      };
      Add(s.Environment, row, ref s.EnvironmentOmitted);
    }
  }

  /// <summary>
  /// Serializes the session's read telemetry with camelCase names, and gives null when there are no
  /// read diagnostics or when they return null.
  /// </summary>
  static JsonNode? ReadTiming(BetaDebugTriageSession s) => s.ReadDiagnostics?.ReadTelemetry() is { } value
    ? JsonSerializer.SerializeToNode(value, new JsonSerializerOptions {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase })
    : null;

  /// <summary>
  /// Without a current session, diagnostics is a placeholder and every timeline is an empty array.
  /// The audioSessions list still covers every retained session, with each loss and slow count
  /// reported only when queueDrops and that session's native drops are both zero.
  /// </summary>
  internal JsonObject Snapshot(
    BetaDebugTriageSession? current,
    BetaDebugFaultSamples faults,
    long queueDrops,
    bool automaticTruncated,
    string? automaticError) {
    lock (gate) {
    var diagnostics = current is null ? new JsonObject {
      ["audioSessionId"] = null,
      ["sampleRate"] = 48_000,
      ["coverage"] = new JsonObject {
        ["ownerObserved"] = false,
        ["reason"] = "no_audio_instance"
      }
    } : Diagnostics(current, faults, queueDrops, automaticTruncated, automaticError);
    return new JsonObject {
      ["schema"] = "calmenex.beta.triage.v1",
      ["engineDllSha256"] = current?.EngineHash,
      ["referenceSha256"] = current?.ReferenceHash,
      ["referenceHashScope"] = current?.References.Count == 1
        ? "loaded float32 PCM bytes" : "loaded ordered reference manifest",
      ["references"] = current?.References.DeepClone(),
      ["diagnostics"] = diagnostics,
      ["controlTimeline"] = Rows(current?.Controls),
      ["authorizationTimeline"] = Rows(current?.Authorization),
      ["environmentChecks"] = Rows(current?.Environment),
      ["audioSessions"] = new JsonArray([.. sessions.Select(s => (JsonNode?)new JsonObject {
        ["audioSessionId"] = s.Id,
        ["firstLockInputFrame"] = s.FirstLock,
        ["firstLockResourceId"] = s.FirstLockResource,
        ["firstCancelInputFrame"] = s.FirstCancel,
        ["firstCancelResourceId"] = s.FirstCancelResource,
        ["lossCount"] = queueDrops == 0 && s.NativeDrops == 0 && (s.OwnerObserved || s.Events.Count > 0)
          ? s.Losses : null,
        ["lossCountObserved"] = s.Losses,
        ["slowBlocks"] = queueDrops == 0 && s.NativeDrops == 0 && s.OwnerObserved
          ? s.Slow : null,
        ["slowBlocksObserved"] = s.Slow,
        ["readTiming"] = ReadTiming(s),
        ["engineDllSha256"] = s.EngineHash,
        ["referenceSha256"] = s.ReferenceHash })])
    };
    }
  }
  /// <summary>
  /// Deep-clones every row so callers can change the result without touching stored timelines; null
  /// gives an empty array.
  /// </summary>
  static JsonArray Rows(List<JsonObject>? rows) => new([.. rows?.Select(r =>
    (JsonNode?)r.DeepClone()) ?? []]);

  /// <summary>
  /// Counts are exact only when no queue or native drops occurred. Supply counters are complete
  /// only when Supply was ever called and no route rows were dropped in the whole run, which is a
  /// run-wide condition. Underruns and silence are null unless complete.
  /// </summary>
  JsonObject Diagnostics(
    BetaDebugTriageSession s,
    BetaDebugFaultSamples faults,
    long queueDrops,
    bool automaticTruncated,
    string? automaticError) {
    var reads = s.ReadDiagnostics?.ReadTelemetry();
    var exact = queueDrops == 0 && s.NativeDrops == 0;
    var complete = supplyObserved && routeRowsDropped == 0;
    var incidents = Rows(s.Incidents);
    // Page faults are attached to the cloned incidents for each monotonic interval, so stored
    // incident rows never gain that field.
    foreach (var node in incidents) {
      var incident = node!.AsObject();
      var start = incident["monotonicStart"]!.GetValue<long>();
      var end = incident["monotonicEnd"]!.GetValue<long>();
      incident["pageFaults"] = faults.Interval(start, end);
    }
    // Counters without the Observed suffix come from session read telemetry or are null when
    // unproven; those with the suffix are the raw values kept here, some spanning the run.
    return new JsonObject {
      ["audioSessionId"] = s.Id,
      ["sampleRate"] = 48_000,
      ["wind"] = new JsonObject {
        ["events"] = Rows(s.Events),
        ["firstLockInputFrame"] = s.FirstLock,
        ["firstLockResourceId"] = s.FirstLockResource,
        ["firstCancelInputFrame"] = s.FirstCancel,
        ["firstCancelResourceId"] = s.FirstCancelResource,
        ["lossCount"] = exact && (s.OwnerObserved || s.Events.Count > 0) ? s.Losses : null,
        ["lossCountObserved"] = s.Losses,
        ["selectedResource"] = s.Selected,
        ["locked"] = s.Locked
      },
      ["realtime"] = new JsonObject {
        ["slowBlocks"] = exact && s.OwnerObserved ? s.Slow : null,
        ["slowBlocksObserved"] = s.Slow,
        ["slowThresholdMs"] = 20,
        ["worstDspMs"] = s.WorstDspTicks >= 0
          ? AudioClock.Ms(s.WorstDspTicks) : null,
        ["slowScope"] = "processor envelope including native/status/tap; injected incidents explicitly flagged",
        ["worstDspScope"] = "observed successful native ep_host_process wall time",
        ["readTiming"] = ReadTiming(s),
        ["callbackOverruns"] = reads?.Overruns,
        ["callbackOverrunsObserved"] = callbackOverruns,
        ["callbacks"] = reads?.Reads,
        ["callbacksObserved"] = callbacks,
        ["worstCallbackMs"] = reads?.LongestRead?.WallMs,
        ["deadlineMisses"] = reads?.DeadlineMisses,
        ["underruns"] = complete ? underruns : null,
        ["underrunsObserved"] = underruns,
        ["captureOverflows"] = captureOverflows,
        ["insertedSilenceBytes"] = complete ? silenceBytes : null,
        ["insertedSilenceBytesObserved"] = silenceBytes,
        ["incidents"] = incidents
      },
      ["coverage"] = new JsonObject {
        ["collector"] = "ordinary_worker",
        ["ownerObserved"] = s.OwnerObserved,
        ["queueDrops"] = queueDrops,
        ["routeRowsDropped"] = s.RouteDropped,
        ["runRouteRowsDropped"] = routeRowsDropped,
        ["supplyObserved"] = supplyObserved,
        ["supplyCountersComplete"] = complete,
        ["nativeEventsDropped"] = s.NativeDrops,
        ["windEventsOmitted"] = s.EventOmitted,
        ["incidentsOmitted"] = s.IncidentOmitted,
        ["controlRowsOmitted"] = s.ControlOmitted,
        ["authorizationRowsOmitted"] = s.AuthorizationOmitted,
        ["environmentRowsOmitted"] = s.EnvironmentOmitted,
        ["rotated"] = s.EventOmitted + s.IncidentOmitted + s.ControlOmitted +
          s.AuthorizationOmitted + s.EnvironmentOmitted > 0,
        ["automaticTruncated"] = automaticTruncated,
        ["automaticError"] = automaticError,
        ["faultSamplesRotated"] = faults.Omitted,
        ["faultScope"] =
          "sampled current-process soft+hard combined; overlapping intervals are not additive; no audio-thread attribution",
        ["countersComplete"] = exact,
        ["authorizationSampling"] =
          "native control-operation notifications plus ordinary-worker projections; brief process-only expiration may be unobserved",
        ["supplyScope"] =
          "observed rendered concealment episodes/bytes; boundary padding reported separately by route diagnostics",
        ["firstAnchorsRetainedIndependently"] = true,
        ["timelineLimit"] = Limit,
        ["audioSessionsOmitted"] = sessionsOmitted,
        ["historicalDetailScope"] =
          "only current audio instance has full triage detail; retained historical first anchors/counters supplement sealed route files",
        ["incidentFrameScope"] =
          "exact inputFrame only when supplied; owner end and processor submitted clocks are separately annotated; missing exact incident frame stays unknown",
        ["callbackCounterScope"] =
          "readTiming is audio-session cumulative and independent of queues/rotation; legacy Observed counters remain run cumulative; absent sealed snapshot is unknown",
        ["captureOverflowScope"] =
          "run cumulative route counter sampled on ordinary drain; unsampled is unknown",
        ["frameScope"] =
          "native instance input; host product frames annotated separately; 432-aligned recordings have their own clock"
      }
    };
  }
}
