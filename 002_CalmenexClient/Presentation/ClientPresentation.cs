/*
 * Keeps the shell window and sound page in step with a presentation binding. A 200 ms dispatcher
 * timer calls Refresh. Each refresh filters the binding's state, then updates login, navigation,
 * banner and sound page, and at most about once a second starts a headphone inventory read on the
 * thread pool. Page and shell events call the binding asynchronously; their failures go to
 * LastError instead of propagating. Exit disposes the presentation, then completes the shell exit
 * and shuts the application down.
 */
using Calmenex.Engine;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace Calmenex.Presentation;

internal sealed class ClientPresentation : IAsyncDisposable
{
    private readonly ShellWindow shell;
    private readonly IClientPresentationBinding binding;
    private readonly SoundPage sound;
    private readonly Func<HeadphoneChoice[]> inventory;
    private readonly Beta.BetaEnvironmentCheck? inventoryDiagnostics;
    private readonly CancellationTokenSource inventoryStop = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private bool disposed, exiting, wasLoggedIn, inventoryBusy;
    private DateTime nextInventory;
    internal string? LastError { get; private set; }
    private Task? disposal;
    private Task<HeadphoneChoice[]>? inventoryRead;

    internal ClientPresentation(ShellWindow shell, IClientPresentationBinding binding,
        Func<HeadphoneChoice[]>? inventory, SoundPage sound)
    {
        this.shell = shell;
        this.binding = binding;
        // With no injected reader, the physical headphone inventory is used and its failures are
        // logged. An injected reader gets no diagnostics.
        this.inventory = inventory ?? PhysicalHeadphoneInventory.Read;
        inventoryDiagnostics = inventory is null ? new(ClientSession.Current.Logs) : null;
        this.sound = sound ?? throw new ArgumentNullException(nameof(sound));
        shell.RegisterPage(ClientPage.Sound, () => sound);
        shell.GameAudioIsFlowing = () => binding.GameAudioIsFlowing;
        // Handler tasks are discarded; each handler catches its own exceptions.
        sound.SelectionRequested += selection => _ = SelectAsync(selection);
        sound.HeadphoneRequested += id => _ = SelectHeadphoneAsync(id);
        shell.BannerActionRequested += kind => _ = BannerAsync(kind);
        if (binding is IClientDebugToolBinding)
        {
            shell.DebugToolAvailable = true;
            shell.DebugToolRequested += () => _ = DebugAsync();
        }
        shell.ExitRequested += () => _ = ExitAsync();
        timer.Tick += (_, _) => Refresh();
        // The first refresh runs before the timer starts, so state appears without waiting 200 ms.
        Refresh();
        timer.Start();
    }
    internal SoundPage Sound => sound;

    internal void Refresh()
    {
        try { RefreshCore(); }
        catch (Exception exception)
        {
            // Any refresh failure is recorded and the UI falls back to logged out with a fixed
            // default sound presentation.
            LastError = "refresh:" + exception.GetType().Name;
            StateReadDiagnostics.Record("ClientPresentation.Refresh", exception);
            shell.LoggedIn = false;
            sound.Present(new(false, false, new(false, 2, 2), null, 3, false), true);
        }
    }

    private void RefreshCore()
    {
        if (disposed) return;
        var presentation = ClientPresentationFilters.Apply(binding, binding.Read());
        shell.LoggedIn = presentation.LoggedIn || presentation.KeepMainOnRevocation;
        // For a closed remote binding, only the shell's login flag is updated. Navigation, banner
        // and sound page are left as they are.
        if (binding is RemotePresentationBinding { Closed: true }) return;
        // Navigation happens only when the login state changes. wasLoggedIn starts false, so the
        // first logged-in read goes to Sound, while a first logged-out read does not navigate.
        if (presentation.LoggedIn != wasLoggedIn)
        {
            wasLoggedIn = presentation.LoggedIn;
            shell.Navigate(presentation.LoggedIn || presentation.KeepMainOnRevocation ? ClientPage.Sound : ClientPage.Login);
        }
        // Example: a read starts at t = 0 s. Ticks at 200 to 800 ms skip it, and the tick at 1.0 s
        // may start another if the first has finished.
        if (presentation.LoggedIn && !inventoryBusy && DateTime.UtcNow >= nextInventory)
        {
            nextInventory = DateTime.UtcNow.AddSeconds(1);
            _ = RefreshInventoryAsync();
        }
        shell.ShowBanner(presentation.Banner, presentation.TrialEndsAt);
        if (presentation.BannerText is not null) ((System.Windows.Controls.TextBlock)shell.FindName("BannerText")).Text = presentation.BannerText;
        sound.Present(presentation.Sound, true);
    }

    private async Task RefreshInventoryAsync()
    {
        // A read abandoned after a timeout is still running, so no new read starts until it
        // completes.
        if (inventoryRead is { IsCompleted: false }) return;
        inventoryBusy = true;
        EnvironmentReadTrace trace = new((context, error) => inventoryDiagnostics?.Log("ui_endpoint_read_failed", "presentation", error, context));
        inventoryRead = Task.Run(() => trace.Read(inventory));
        var read = inventoryRead;
        try
        {
            // Waits at most 10 seconds, and disposal cancels the wait. Neither stops the read
            // itself.
            var choices = await read.WaitAsync(TimeSpan.FromSeconds(10), inventoryStop.Token);
            if (disposed) return;
            // Resumes on the dispatcher, so disposal is checked again. The current headphone id is
            // read fresh to mark the selection.
            sound.SetHeadphones(choices, binding.Read().Sound.HeadphoneId);
            if (binding is IHeadphoneInventoryBinding observer)
                await observer.ObserveHeadphonesAsync(choices);
        }
        catch (Exception exception)
        {
            // If the wait ended before the read, a continuation logs the read's eventual failure
            // instead of leaving it unobserved.
            if (!read.IsCompleted)
                _ = read.ContinueWith(completed =>
                {
                    if (completed.IsFaulted)
                    {
                        Exception? error = completed.Exception?.GetBaseException();
                        inventoryDiagnostics?.Log("ui_late_read_failed", "presentation", error, trace.Current);
                    }
                }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            if (disposed) return;
            LastError = "inventory:" + exception.GetType().Name;
            inventoryDiagnostics?.Log("ui_inventory_failed", "presentation", exception, trace.Current);
            // On failure, the list is emptied and the empty list is also reported to an observing
            // binding.
            sound.SetHeadphones([], null);
            if (binding is IHeadphoneInventoryBinding observer)
                await observer.ObserveHeadphonesAsync([]);
        }
        finally { inventoryBusy = false; }
    }
    private async Task SelectAsync(SoundSelection value)
    { if (disposed) return; try { await binding.SelectAsync(value); Refresh(); } catch (Exception exception) { LastError = "selection:" + exception.GetType().Name; } }
    private async Task SelectHeadphoneAsync(string id)
    { try { await binding.SelectHeadphoneAsync(id); Refresh(); } catch (Exception exception) { LastError = "headphone:" + exception.GetType().Name; } }
    private async Task BannerAsync(AccountBannerKind kind)
    {
        // After the OtherComputer action, the login page is shown even though Refresh may have
        // chosen another page.
        try { await binding.BannerActionAsync(kind); Refresh(); if (kind == AccountBannerKind.OtherComputer) shell.Navigate(ClientPage.Login); }
        catch (Exception exception) { LastError = "account:" + exception.GetType().Name; }
    }
    private async Task DebugAsync()
    { try { if (binding is IClientDebugToolBinding debug) await debug.OpenDebugToolAsync(); } catch (Exception exception) { LastError = "debug:" + exception.GetType().Name; } }
    private async Task ExitAsync()
    {
        // Later exit requests return at once.
        if (exiting) return; exiting = true;
        try { await DisposeAsync(); }
        catch (Exception exception) { LastError = "exit:" + exception.GetType().Name; }
        finally
        {
            // These run even if disposal throws, so the application always shuts down.
            shell.CompleteExit();
            Application.Current.Shutdown();
        }
    }
    public ValueTask DisposeAsync()
    {
        // A repeat call returns the first disposal task.
        if (disposal is not null) return new(disposal);
        // Stopping the timer and cancelling the inventory wait happen synchronously, before the
        // binding is disposed.
        disposed = true; timer.Stop(); inventoryStop.Cancel();
        return new(disposal = DisposeBindingAsync());
    }
    private async Task DisposeBindingAsync()
    {
        try
        {
            await binding.DisposeAsync();
        }
        finally { inventoryStop.Dispose(); }
    }
}
