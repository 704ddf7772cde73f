/*
 * A debug session context exposes its directory and output frame counter, lets an audio sink be
 * attached, and flushes recordings into a snapshot at a destination. The sink receives the aligned
 * original samples and the processed samples for each callback, plus notices of gaps.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calmenex.BetaDebug;
using Microsoft.Win32.SafeHandles;

namespace Calmenex.Engine;

internal interface IBetaDebugContext
{
    string SessionDirectory { get; }
    long OutputFrame { get; }
    void AttachAudioSink(IBetaDebugAudioSink sink);
    Task<BetaDebugSnapshotFiles> FlushAndSnapshotAsync(string destination, CancellationToken cancellationToken = default);
}

/// <summary>音频回调：对齐后的原始样本与处理后的样本，以及断续通知。</summary>
internal interface IBetaDebugAudioSink
{
    void Audio(ReadOnlySpan<float> originalAligned, ReadOnlySpan<float> processed, in BetaAudioMetadata metadata);
    void Discontinuity(in BetaAudioGap gap);
}
