/*
 * Creates a session directory under local application data, named by a UTC timestamp and a random
 * GUID, and writes a session.json marker into it. Current lazily builds one shared instance.
 * Storage errors never escape: the exception type name goes into StorageFailure instead.
 * NewAudioSession adds a fresh subdirectory under the session's audio folder.
 */
using System.Text.Json;

namespace Calmenex.Engine;

sealed class ClientSession
{
    private static string SessionParent => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "calmenex", "sessions");

    private static readonly Lazy<ClientSession> current = new(() => new ClientSession(SessionParent));
    public static ClientSession Current => current.Value;

    /// <summary>
    /// The UTC stamp comes first, so names sort by start time; the dash-free GUID keeps two
    /// sessions started in the same tick apart.
    /// </summary>
    public string Id { get; } = $"{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}-{Guid.NewGuid():N}";
    public string Root { get; }
    public string? StorageFailure { get; private set; }

    public ClientSession(string parent)
    {
        Root = Path.Combine(Path.GetFullPath(parent), Id);
        try
        {
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "session.json"), JsonSerializer.Serialize(new
            {
                Schema = "calmenex.client.session.v1",
                Id = Id,
                ProcessId = Environment.ProcessId,
                StartedAt = DateTime.UtcNow,
                Version = typeof(ClientSession).Assembly.GetName().Version?.ToString()
            }));
        }
        catch (Exception error)
        {
            // The constructor still returns, so callers should check StorageFailure before
            // assuming Root or session.json exists.
            StorageFailure = error.GetType().Name;
        }
    }

    public string Logs => Path.Combine(Root, "logs");
    public string NewAudioSession()
    {
        var value = Path.Combine(Root, "audio", Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(value);
        }
        catch (Exception error)
        {
            // This replaces any earlier failure name, and the path is returned even when the
            // directory could not be created.
            StorageFailure = error.GetType().Name;
        }
        return value;
    }
}
