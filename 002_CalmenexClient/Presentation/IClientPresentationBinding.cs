/*
 * The UI-to-audio-controller binding reads a snapshot, reports whether game audio is flowing, and
 * applies sound selections, headphone choices and banner actions. Two enums list the command kinds
 * for the presentation and C20 sides, including debug toggle, mark and export.
 */
using Calmenex.BetaDebug;
using Calmenex.Engine;
using Calmenex.Installation;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;

namespace Calmenex.Presentation;

internal enum PresentationCommand { Read, Select, Headphone, Banner, Inventory, Exit }

/// <summary>界面对音频控制器的绑定。</summary>
internal interface IClientPresentationBinding : IAsyncDisposable
{
    PresentationSnapshot Read();
    bool GameAudioIsFlowing { get; }
    Task SelectAsync(SoundSelection selection);
    Task SelectHeadphoneAsync(string id);
    Task BannerActionAsync(AccountBannerKind kind);
}

internal interface IClientDebugToolBinding
{
    Task OpenDebugToolAsync();
}

internal enum C20Command { Read, Act, Authenticate, Password, Headphone, DebugToggle, DebugMark, DebugExport, DebugPrepareExport }
