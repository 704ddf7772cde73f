/*
 * Builds the client presentation binding and keeps per-binding side tables for the presentation
 * layer. Two static registries attach a snapshot filter or a sound page to a binding through
 * ConditionalWeakTable, so an entry does not keep its binding alive, and registering again
 * replaces the old entry. Create builds a BetaClientCore from build inputs in the application
 * directory, with its state kept under local application data. The login and password records hide
 * their contents from ToString.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Calmenex.Beta;
using Calmenex.Engine;

namespace Calmenex.Presentation;

internal sealed record C20Connection(string Pipe, int ParentPid);
internal static class ClientPresentationFilters
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IClientPresentationBinding, Func<PresentationSnapshot, PresentationSnapshot>> filters = new();
    internal static void Register(IClientPresentationBinding binding, Func<PresentationSnapshot, PresentationSnapshot> filter)
    {
        // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed first.
        filters.Remove(binding);
        filters.Add(binding, filter);
    }
    /// <summary>
    /// A binding with no registered filter passes its snapshot through unchanged.
    /// </summary>
    internal static PresentationSnapshot Apply(IClientPresentationBinding binding, PresentationSnapshot value) =>
        filters.TryGetValue(binding, out var filter) ? filter(value) : value;
    internal static void Remove(IClientPresentationBinding binding) => filters.Remove(binding);
}
internal sealed record C20PagesSnapshot(
    Calmenex.Beta.BetaViewModel View,
    Calmenex.Beta.BetaUpdateView Update,
    string Version,
    BetaOutputChoice[] Outputs,
    string SelectedOutput,
    bool GameConnected);
internal static class ClientSoundPageRegistry
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IClientPresentationBinding, SoundPage> pages = new();
    internal static void Register(IClientPresentationBinding binding, SoundPage page)
    {
        pages.Remove(binding);
        pages.Add(binding, page);
    }
    internal static SoundPage? Find(IClientPresentationBinding binding) =>
        pages.TryGetValue(binding, out var page) ? page : null;
}
/// <summary>
/// Replacing the record's generated ToString keeps the account, password and invitation out of logs
/// and formatted strings.
/// </summary>
internal sealed record C20Login(string Account, string Password, string? Invitation = null)
{
    public override string ToString() => "C20Login [redacted]";
}
internal sealed record C20Password(string OldPassword, string NewPassword)
{
    public override string ToString() => "C20Password [redacted]";
}
internal static class ClientCoreComposition
{
    internal static IClientPresentationBinding Create(bool singleInstance)
    {
        IClientPresentationBinding binding = new UnconfiguredPresentationBinding();
        ConfigureBinding(ref binding, singleInstance);
        return binding;
    }

    private static void ConfigureBinding(ref IClientPresentationBinding binding, bool singleInstance)
    {
        var inputs = BetaBuildInputs.Read(AppContext.BaseDirectory);
        // Persistent client state lives in a calmenex folder under the user's local application
        // data.
        var persisted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "calmenex");
        binding = new BetaClientCore(inputs, persisted, singleInstance);
    }
}
