/*
 * Debug recording controls: toggle recording, add marks, prepare and export to a destination, with
 * events for recording-state changes and user notices.
 */
using Calmenex.Engine;
using System.IO.Pipes;

namespace Calmenex.BetaDebug;

/// <summary>调试录制、标记与导出操作。</summary>
interface IBetaDebugActions
{
    bool IsRecording { get; }
    int RecordingCount { get; }
    event Action RecordingChanged;
    Task PrepareExportAsync();
    event Action<string> Notice;
    Task ToggleRecordingAsync();
    Task<bool> MarkAsync();
    Task<BetaDebugExportResult> ExportAsync(string destination, CancellationToken ct = default);
}
