/*
 * Stores sound preferences as a small JSON file in the given directory and works out whether sound
 * is effectively on. Load and Save both limit footstep and protection levels to 0 through 4. Read
 * and write errors are recorded through diagnostics instead of thrown, so callers see null or a
 * save that quietly did nothing.
 */
using System.Text.Json;
using Calmenex.Beta;
using Calmenex.Engine;

namespace Calmenex.Presentation;

internal sealed class SoundPreferencesStore(string directory) : ISoundPreferencesStore
{
  private readonly string path = Path.Combine(Path.GetFullPath(directory), "sound-preferences.json");

  public SoundPreferences? Load()
  {
    try
    {
      // Files over 4096 bytes are rejected without being read; an oversized file or out-of-range
      // levels give null, the same as a missing file.
      if (!File.Exists(path) || new FileInfo(path).Length > 4096)
        return null;
      var value = JsonSerializer.Deserialize<SoundPreferences>(File.ReadAllBytes(path));
      return value?.Selection is { FootstepLevel: >= 0 and <= 4, ProtectionLevel: >= 0 and <= 4 } ? value : null;
    }
    catch (Exception error)
    {
      StateReadDiagnostics.Record("SoundPreferencesStore.Load", error);
      return null;
    }
  }

  public void Save(SoundPreferences value)
  {
    // Bad levels throw before anything is written, unlike I/O errors, which are only recorded.
    if (value.Selection.FootstepLevel is < 0 or > 4 || value.Selection.ProtectionLevel is < 0 or > 4)
      throw new ArgumentOutOfRangeException(nameof(value));
    try
    {
      BetaPersistence.WriteAtomic(path, JsonSerializer.SerializeToUtf8Bytes(value));
    }
    catch (Exception error)
    {
      StateReadDiagnostics.Record("SoundPreferencesStore.Save", error);
    }
  }
}

internal static class SoundState
{
  internal static SoundDisplay Project(
    bool loggedIn,
    bool accountValid,
    AccountBannerKind banner,
    HostProjection state,
    bool connected,
    SoundSelection desired,
    string? headphone,
    SoundControlMapping mapping)
  {
    // The account counts only when it is logged in and valid and the banner is None or
    // TrialEnding; the negation becomes the last SoundDisplay argument.
    var account = loggedIn &&
                  accountValid &&
                  banner is AccountBannerKind.None or AccountBannerKind.TrialEnding;
    var mapped = mapping.TryMap(desired, out var controls);
    // Example: desired flags 0x3 and effective flags 0x13 give 0x13 & 15 = 0x3, a match, so
    // effective bits above the lowest four are ignored while requested flags must match exactly.
    var applied = mapped &&
                  state.ControlsApplied &&
                  state.Authorization == HostState.Active &&
                  state.RequestedFlags == controls.DesiredFlags &&
                  (state.EffectiveFlags & 15u) == controls.DesiredFlags;
    return new(account && desired.Master && connected && applied, connected, desired, headphone, mapping.UnavailableProtectionStep, !account);
  }
}
