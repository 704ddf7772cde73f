/*
 * Loads one embedded icon resource through a pack URI, producing a WPF BitmapFrame for windows and
 * a System.Drawing.Icon at the system small-icon size for the tray.
 */
using System.Windows.Media.Imaging;

namespace Calmenex;

/// <summary>Reusable vector mark paired with Windows taskbar, dialog-title, and notification-area icons.</summary>
internal static class BrandIcon
{
    static readonly Uri Resource=new("pack://application:,,,/Calmenex.Client;component/Brand/calmenex.ico",UriKind.Absolute);
    internal static BitmapFrame WindowIcon=>BitmapFrame.Create(Resource);

    internal static System.Drawing.Icon TrayIcon()
    {
        using var stream=System.Windows.Application.GetResourceStream(Resource).Stream;
        return new(stream,System.Windows.Forms.SystemInformation.SmallIconSize);
    }
}
