using NAudio.CoreAudioApi;

namespace Calmenex.Presentation;

/// <summary>用户的音效选择：总开关、脚步增强档 0-4、响声保护档 0-4。</summary>
public readonly record struct SoundSelection(bool Master, int FootstepLevel, int ProtectionLevel);

/// <summary>音效页显示的结果；Mode 由是否生效、是否连接游戏推出。</summary>
public sealed record SoundDisplay(bool Enhanced, bool Connected, SoundSelection Selection, string? HeadphoneId = null,
    int UnavailableProtectionStep = 3, bool AccountBlocked = false)
{
    /// <summary>
    /// Enhanced wins over Connected; not connected and not enhanced is Waiting.
    /// </summary>
    public SoundMode Mode => Enhanced ? SoundMode.Enhanced : Connected ? SoundMode.Original : SoundMode.Waiting;
}

public sealed record HeadphoneChoice(string Id, string Name, bool PhysicalVerified);

public sealed record AnimationSegment(string Stage, int ScheduledMs, double ElapsedMs);

/// <summary>WASAPI 播放端点中的耳机：虚拟线不列出，只有驱动身份为普通设备的端点才算实体耳机。</summary>
internal static class PhysicalHeadphoneInventory
{
    internal static HeadphoneChoice[] Read()
    {
        using var enumerator = new MMDeviceEnumerator();
        var choices = new List<HeadphoneChoice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            using (device)
            {
                var kind = CableIdentity.Identify(device.ID);
                // Endpoints of a kind CableIdentity supports are left out. Only Kind.Other counts
                // as physically verified.
                if (!CableIdentity.Supported(kind)) choices.Add(new(device.ID, device.FriendlyName, kind == CableIdentity.Kind.Other));
            }
        return [.. choices];
    }

    internal static string? DefaultPhysicalId()
    {
        using var enumerator = new MMDeviceEnumerator();
        if (!enumerator.HasDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia)) return null;
        using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
        // Null when there is no default output or the default is not Kind.Other.
        return CableIdentity.Identify(device.ID) == CableIdentity.Kind.Other ? device.ID : null;
    }
}
