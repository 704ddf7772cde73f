/*
 * Readies the render path before audio starts. It forces JIT compilation of the provider's Read,
 * the processor's Process, HandleGap, ReadPadding and Conceal, and the input source type's Read,
 * so the first device callback does not compile code. It also lets a BetaAudioHost prepare its
 * calls and the provider prepare its input, all on the calling control thread.
 */
using System.Reflection;
using System.Runtime.CompilerServices;

namespace Calmenex.Engine;

/// <summary>Publishes the render callback's code on the control thread, before the first device callback.</summary>
internal static class AudioCallbackPreparation
{
    /// <summary>
    /// Public and non-public instance methods are included, so every overload with those names is
    /// prepared; static methods are not.
    /// </summary>
    const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    internal static void Prepare(ProductionProvider provider, ProductionProcessor processor, IHostAudio host)
    {
        if (host is Calmenex.Beta.BetaAudioHost beta) beta.PrepareAudioCalls();
        Jit(provider.GetType(), nameof(ProductionProvider.Read));
        Jit(processor.GetType(), nameof(ProductionProcessor.Process), nameof(ProductionProcessor.HandleGap), nameof(ProductionProcessor.ReadPadding), nameof(ProductionProcessor.Conceal));
        // The input source type is known only at run time, so its Read is looked up by name.
        Jit(provider.InputSourceType, "Read");
        provider.PrepareInput();
    }
    static void Jit(Type type, params string[] names)
    {
        foreach (var name in names)
            foreach (var method in type.GetMember(name, MemberTypes.Method, Members))
                if (method is MethodInfo { IsAbstract: false, ContainsGenericParameters: false } code) RuntimeHelpers.PrepareMethod(code.MethodHandle);
    }
}
