/*
 * Builds the shell window at startup and composes the client pages only when a remote presentation
 * binding was passed in and no startup failure is set. If composition throws, a recovery page is
 * shown on the login slot instead. Both close paths dispose whatever was created, then complete
 * the shell's exit and shut the application down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using Calmenex.Presentation;

namespace Calmenex;

public partial class App : Application
{
    private BetaClientPagesComposition? betaPages;
    private ClientPresentation presentation = null!;
    private readonly RemotePresentationBinding? remote;

    public App() { }
    internal App(RemotePresentationBinding? remote) { this.remote = remote; }
    internal bool LaunchToTray { get; set; }
    internal string? StartupFailure { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var shell = new ShellWindow();
        MainWindow = shell;
        // Without a remote binding this is an UnconfiguredPresentationBinding, which
        // ConfigurePages rejects, so startup always ends on the recovery page.
        IClientPresentationBinding binding = (IClientPresentationBinding?)remote ?? new UnconfiguredPresentationBinding();
        try
        {
            // A preset failure is turned into an exception so it takes the same recovery path as a
            // failed composition.
            if (StartupFailure is not null) throw new IOException("Presentation bootstrap unavailable");
            ConfigurePages(shell, ref binding);
        }
        catch (Exception ex)
        {
            Engine.StateReadDiagnostics.Record("App.ConfigurePages", ex);
            // The recovery page gets true only when StartupFailure starts with "CORE_INIT:"
            // (ordinal compare); a null failure gives false.
            shell.RegisterPage(ClientPage.Login, () => new ClientRecoveryPage(
                ClientRecoveryPage.Close,
                StartupFailure?.StartsWith("CORE_INIT:", StringComparison.Ordinal) == true));
            // Leaving from recovery exits with code 0, not the restart code.
            shell.ExitRequested += () => CloseForRecovery(false);
            shell.Start(false); shell.Navigate(ClientPage.Login);
            return;
        }
        // Checks that the binding passed by reference is still the remote instance before it
        // reaches the presentation.
        if (remote is not null && !ReferenceEquals(binding, remote))
            throw new InvalidOperationException("Audio/runtime binding must be composed in ClientCoreComposition, outside the WPF process");
        // betaPages is set by ConfigurePages, which has returned without throwing by this point.
        presentation = new ClientPresentation(shell, binding, null, betaPages!.Sound);
        shell.Start(LaunchToTray);
    }

    private void ConfigurePages(ShellWindow shell, ref IClientPresentationBinding binding)
    {
        if (binding is not RemotePresentationBinding remotePages)
            throw new InvalidOperationException("C20 pages require the owned UI child");
        var userDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "calmenex");
        var startup = new ClientStartupSetting(
            Path.Combine(AppContext.BaseDirectory, "Calmenex.Client.exe"), userDataRoot);
        betaPages = new(shell, remotePages, startup, userDataRoot);
        // The installed default is initialised only after the shell first renders its content.
        shell.ContentRendered += (_, _) => startup.InitializeInstalledDefault();
    }

    internal async void CloseForRecovery(bool restart)
    {
        try
        {
            // presentation stays null when startup fell back to recovery, so the remote binding is
            // then disposed directly.
            if (presentation is not null) await presentation.DisposeAsync();
            else if (remote is not null) await remote.DisposeAsync();
        }
        catch (Exception ex) { Engine.StateReadDiagnostics.Record("App.recovery.close", ex); }
        finally { (MainWindow as ShellWindow)?.CompleteExit(); Shutdown(restart ? 75 : 0); }
    }

    internal async Task ShutdownForUpdateAsync()
    {
        // Disposal errors are traced by type name only, and audio is stopped whether or not
        // disposal succeeded.
        try { if (presentation is not null) await presentation.DisposeAsync(); }
        catch (Exception ex) { Trace.WriteLine("update shutdown:" + ex.GetType().Name); }
        finally { Engine.ClientLifetime.StopAudio(); (MainWindow as ShellWindow)?.CompleteExit(); Shutdown(); }
    }
}
