/*
 * Runs one cable operation (install, restore names, retain or remove), optionally alongside HiFi,
 * and reads the cable names and boot information.
 */
namespace Calmenex.Installation;

internal enum CableOperation { Install, RestoreNames, Retain, Remove }

internal interface ICableHelper
{
    Task<CableResult> RunAsync(CableOperation operation, bool allowAlongsideHifi, CancellationToken ct);
    Task<CableNames> ReadNamesAsync(CancellationToken ct);
    Task<string> ReadBootAsync(CancellationToken ct);
}
