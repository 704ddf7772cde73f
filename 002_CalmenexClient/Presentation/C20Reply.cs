/*
 * Answers one request by sequence with page state, recording status, and optional export or error.
 */
using Calmenex.BetaDebug;
namespace Calmenex.Presentation;

internal sealed record C20Reply(long Sequence, C20PagesSnapshot Pages, bool Recording, string Notice = null, bool Marked = false, BetaDebugExportResult Export = null, C20Error Error = null, bool Closed = false, long Revision = 0, int RecordingCount = 0);
