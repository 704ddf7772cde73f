/*
 * Marks a process as presentation-only; after EnterPresentation, RequireAudioCore always throws,
 * and nothing shown clears the flag.
 */
namespace Calmenex.Engine;

/// <summary>Keeps native audio out of the presentation process.</summary>
static class ClientProcessRole
{
    internal static bool PresentationOnly { get; private set; }

    internal static void EnterPresentation() => PresentationOnly = true;

    internal static void RequireAudioCore()
    {
        if (PresentationOnly) throw new InvalidOperationException("Native audio must run outside the presentation CLR");
    }
}
