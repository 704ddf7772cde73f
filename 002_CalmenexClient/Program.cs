using System.Diagnostics;
using System.Windows;
using Calmenex.Engine;
using Calmenex.Presentation;
using Velopack;

namespace Calmenex;

/// <summary>One exe, two processes: the core (audio, engine, HTTP, updates) and its WPF presentation child.</summary>
internal static class Program
{
    internal const string TraySwitch = "--tray", PresentationSwitch = "--presentation", MembershipSwitch = "--membership";
    private const int RecoveryExitCode = 75;

    [STAThread]
    private static int Main(string[] args)
    {
        if (args is [PresentationSwitch, var pipe, var parent, var tray, .. var rest]) return Presentation(pipe, int.Parse(parent), tray == "1", rest.FirstOrDefault());
        VelopackApp.Build().OnBeforeUninstallFastCallback(_ => CableLifecycle.Uninstall()).Run();
        if (args is [MembershipSwitch]) return new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run(new MainWindow());
        using var gate = new ClientInstanceGate();
        var singleInstance = gate.TryEnter();
        var startInTray = args.Contains(TraySwitch); // only the first child starts in the tray
        while (true)
        {
            var core = ClientStartup.Compose(() => ClientCoreComposition.Create(singleInstance), out var failure) ?? new UnconfiguredPresentationBinding();
            var channel = new PresentationChannel(core);
            var start = new ProcessStartInfo(Environment.ProcessPath!) { ArgumentList = { PresentationSwitch, channel.Name, Environment.ProcessId.ToString(), startInTray ? "1" : "0" } };
            startInTray = false;
            if (failure is not null) start.ArgumentList.Add(failure);
            int exitCode;
            using (var child = Process.Start(start)!)
            {
                channel.Attach(child.Id);
                if (core is IClientPresentationPeerBinding peer) peer.AttachPresentationPeer(child.Id);
                child.WaitForExit();
                exitCode = child.ExitCode;
            }
            channel.DisposeAsync().AsTask().GetAwaiter().GetResult();
            core.DisposeAsync().AsTask().GetAwaiter().GetResult();
            if (exitCode != RecoveryExitCode) return exitCode;
        }
    }

    private static int Presentation(string pipe, int parentPid, bool launchToTray, string? failure)
    {
        ClientProcessRole.EnterPresentation();
        var app = new App(new RemotePresentationBinding(pipe, parentPid)) { LaunchToTray = launchToTray, StartupFailure = failure };
        app.InitializeComponent();
        return app.Run();
    }
}
