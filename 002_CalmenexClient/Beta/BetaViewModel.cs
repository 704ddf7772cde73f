/*
 * Positional records bundle effect settings, recognition status and cable setup state, then nest
 * them with first-run, account and public views into one view model.
 */
namespace Calmenex.Beta;

internal sealed record BetaEffectsView(
    Engine.HostState Authorization,
    uint EffectiveFlags,
    bool ControlsApplied,
    string PauseNotice,
    Engine.WindRecognitionStatus Recognition);
internal sealed record BetaCableView(
    Installation.CableSetupView Status,
    bool DriverOperationsAllowed,
    bool RetainByDefault,
    string UninstallNotice);
internal sealed record BetaViewModel(
    BetaFirstRunView FirstRun,
    BetaAccountView Account,
    BetaPublicView Public,
    BetaEffectsView Effects,
    BetaCableView Cable);
