/*
 * Runs the binding factory and returns its binding or, on any exception, records a diagnostic and
 * returns null with a "CORE_INIT:" failure code.
 */
using System;

namespace Calmenex.Presentation;

internal static class ClientStartup
{
    internal static IClientPresentationBinding? Compose(Func<IClientPresentationBinding> create, out string? failure)
    {
        try { failure = null; return create(); }
        catch (Exception exception)
        {
            Engine.StateReadDiagnostics.Record("Program.core.bootstrap", exception);
            failure = "CORE_INIT:" + exception.GetType().Name;
            return null;
        }
    }
}
