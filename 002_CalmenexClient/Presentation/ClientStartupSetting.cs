using Microsoft.Win32;

namespace Calmenex.Presentation;

/// <summary>Start with Windows for the current user (HKCU Run), in the tray.</summary>
internal sealed class ClientStartupSetting(string exePath, string userDataRoot) : IClientStartupSetting
{
    /// <summary>
    /// The value name is the same for every copy, so only one command per user can be registered at
    /// a time.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run", Name = "Calmenex";
    private string Command => "\"" + exePath + "\" " + Program.TraySwitch;

    public bool Enabled
    {
        // Reads as on only when the stored command matches this exe path and tray switch exactly;
        // an entry that points at another path reads as off.
        get { using var key = Registry.CurrentUser.OpenSubKey(RunKey); return key?.GetValue(Name) as string == Command; }
    }

    public void Set(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) key.SetValue(Name, Command); else key.DeleteValue(Name, false);
    }

    /// <summary>The first start of an installed copy turns start-with-Windows on once; later the user's choice stands.</summary>
    internal void InitializeInstalledDefault()
    {
        var marker = Path.Combine(userDataRoot, "autostart-default");
        // The marker makes this run once. When the exe path does not exist, nothing is written, so
        // a later start can still apply the default.
        if (File.Exists(marker) || !File.Exists(exePath)) return;
        Set(true);
        Directory.CreateDirectory(userDataRoot);
        File.WriteAllText(marker, DateTimeOffset.UtcNow.ToString("O"));
    }
}
