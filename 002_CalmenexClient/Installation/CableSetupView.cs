/*
 * Immutable, value-compared snapshot of cable setup state.
 */
namespace Calmenex.Installation;

/// <summary>
/// Operation and ExitCode may be null; Attempts and RebootSuggested are optional.
/// </summary>
internal sealed record CableSetupView(
    CableStage Stage,
    CableOperation? Operation,
    int? ExitCode,
    string Reason,
    CableNames Names,
    bool CanRestoreNames,
    bool CanRemove,
    int Attempts = 0,
    bool RebootSuggested = false);
