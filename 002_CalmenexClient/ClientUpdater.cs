/*
 * Runs the membership window's update check. The build inputs are read again on every check, and a
 * non-blank server argument, trimmed, replaces the update source address. The BetaUpdates instance
 * is kept while that address stays the same; otherwise the old one is disposed and a new one is
 * built with the assembly's three-part version. Any failure becomes a Status message instead of an
 * exception.
 */
using Calmenex.Beta;

namespace Calmenex;

/// <summary>The membership window's update check: the core's shipped beta configuration and update key, through BetaUpdates.</summary>
internal sealed class ClientUpdater : IDisposable
{
    BetaUpdates? updates;
    string? source;

    public string Status { get; private set; } = "尚未检查更新";

    public async Task CheckAsync(string server)
    {
        try
        {
            var inputs = BetaBuildInputs.Read(AppContext.BaseDirectory);
            var configuration = string.IsNullOrWhiteSpace(server) ? inputs.Configuration : inputs.Configuration with { UpdateSourceAddress = server.Trim() };
            if (source != configuration.UpdateSourceAddress)
            {
                // Both fields are cleared before the new instance is built, so a constructor that
                // throws leaves nothing stale and the next check tries again.
                if (updates is not null) { await updates.DisposeAsync(); updates = null; source = null; }
                updates = new BetaUpdates(configuration, inputs.UpdatePublicKey, typeof(ClientUpdater).Assembly.GetName().Version!.ToString(3));
                source = configuration.UpdateSourceAddress;
            }
            await updates!.CheckAsync();
            Status = updates.View.Status;
        }
        catch (Exception error) { Status = "更新检查失败，继续使用当前版本：" + error.Message; }
    }

    public void ScheduleAfterExit() => updates?.ScheduleAfterAudioStopped();

    /// <summary>
    /// Blocks synchronously on the asynchronous disposal of the current BetaUpdates, if there is
    /// one.
    /// </summary>
    public void Dispose() => updates?.DisposeAsync().AsTask().GetAwaiter().GetResult();
}
