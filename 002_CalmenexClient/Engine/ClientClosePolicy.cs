/*
 * Turns a window-close request into an exit, hide or ask decision, and keeps a shared set of live
 * audio routes so they can be stopped together. ClientClosePolicy reports only the first hide per
 * instance as needing a background notice. ClientLifetime guards its set with one lock.
 */
namespace Calmenex.Engine;

readonly record struct CloseDecision(bool Exit, bool Hide, bool NotifyBackground, bool NeedsChoice);

/// <summary>Renderer-independent close state.</summary>
sealed class ClientClosePolicy
{
    bool notified;
    public CloseChoice Remembered { get; set; }

    public CloseDecision Decide(CloseChoice? choice = null, bool remember = false)
    {
        var selected = choice ?? Remembered;
        // Ask returns before remember is applied, so Ask is never stored as the remembered choice.
        if (selected == CloseChoice.Ask) return new(false, false, false, true);
        if (remember) Remembered = selected;
        if (selected == CloseChoice.Exit) return new(true, false, false, false);
        // Only the first hide on this instance sets NotifyBackground; later hides return false.
        var first = !notified; notified = true;
        return new(false, true, first, false);
    }
}

/// <summary>Tracks live audio routes so they can be stopped together.</summary>
static class ClientLifetime
{
    static readonly object gate = new();
    static readonly HashSet<IDisposable> audio = [];

    public static void Register(IDisposable route) { lock (gate) audio.Add(route); }
    public static void Unregister(IDisposable route) { lock (gate) audio.Remove(route); }
    public static void StopAudio()
    {
        // Copying under the lock and disposing outside it keeps Dispose calls, which may
        // Unregister, from running under the lock or changing the set mid-enumeration.
        IDisposable[] owned; lock (gate) { owned = new IDisposable[audio.Count]; audio.CopyTo(owned); }
        foreach (var route in owned) route.Dispose();
    }
}
