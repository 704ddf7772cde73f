/*
 * Limits a client to one running copy and gives the owning copy a local named-pipe endpoint.
 * TryEnter polls a named mutex and refuses entry if any other process with a known client name is
 * running. Once it has the lease, Listen runs a background loop that serves one connection at a
 * time with line-delimited JSON. The loop answers "hello" and accepts "exit" only for this process
 * id and session, then calls quit. Exchange is the calling side of the same protocol. Dispose
 * stops the loop, then releases the mutex.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Calmenex.Engine;

readonly record struct ClientInstance(int Pid, string Version);

/// <summary>Owns the one-copy lease and answers challenger handshake on a per-user namespace.</summary>
sealed class ClientInstanceGate : IDisposable
{
    /// <summary>
    /// The Global\ prefix places the mutex in the machine-wide kernel namespace, so it is seen
    /// across logon sessions.
    /// </summary>
    public const string GlobalName = @"Global\calmenex-client";
    readonly Mutex singleInstance;
    readonly string pipeName;
    readonly Func<ClientInstance[]> inventory;
    readonly CancellationTokenSource stop = new();
    bool owned;
    Task? server;

    public ClientInstanceGate(string? name = null, Func<ClientInstance[]>? inventory = null)
    {
        var user = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException("Windows user unavailable.");
        singleInstance = new(false, name ?? GlobalName);
        // The pipe name is the SHA-256 of mutex name, ":" and user SID, hex-encoded and cut to 24
        // characters (96 bits), so each user and mutex name pair gets its own pipe.
        pipeName = "calmenex-client-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes((name ?? GlobalName) + ":" + user)))[..24];
        this.inventory = inventory ?? ReadInventory;
    }

    static ClientInstance[] ReadInventory()
    {
        var observed = new List<ClientInstance>();
        // Each matching process other than this one is disposed after reading, and each of the
        // three names is queried separately.
        foreach (var process in (new[] { "Calmenex.Client", "Calmenex.Demo", "calmenex" }).SelectMany(Process.GetProcessesByName))
        using (process) if (process.Id != Environment.ProcessId)
        {
            // Reading another process's main module can fail on access or exit; the version then
            // stays "unknown" and the process is still counted.
            var version = "unknown"; try { version = FileVersionInfo.GetVersionInfo(process.MainModule!.FileName).ProductVersion ?? "unknown"; } catch (Win32Exception) { } catch (InvalidOperationException) { }
            observed.Add(new ClientInstance(process.Id, version));
        }
        return [.. observed];
    }

    public bool TryEnter()
    {
        // WaitOne(0) polls without blocking, and an abandoned mutex still grants ownership. The
        // poll is skipped when already owned, so repeat calls don't take the recursive mutex
        // twice.
        if (!owned) { try { owned = singleInstance.WaitOne(0); } catch (AbandonedMutexException) { owned = true; } }
        if (!owned) return false;
        // Holding the mutex is not enough: any other client process found releases the lease and
        // refuses entry.
        if (inventory().Length != 0) { singleInstance.ReleaseMutex(); owned = false; return false; }
        return true;
    }

    public void Listen(Action quit)
    {
        // Listen needs the lease and starts at most one loop.
        if (!owned || server != null) throw new InvalidOperationException("Own the instance lease once before listening.");
        server = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
                try
                {
                    // The server allows one instance; a fresh one is created for each connection
                    // after the previous one is disposed.
                    using var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await pipe.WaitForConnectionAsync(stop.Token);
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    // A 2-second limit covers reading the request and writing the reply, on top of
                    // the shutdown token.
                    timeout.CancelAfter(TimeSpan.FromSeconds(2));
                    using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true);
                    using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
                    var raw = await reader.ReadLineAsync(timeout.Token);
                    var message = raw == null ? null : JsonSerializer.Deserialize<Message>(raw);
                    // Exit needs all three: the "exit" command, this process id and the current
                    // session id.
                    var exit = message?.Command == "exit" && message.Pid == Environment.ProcessId && message.Session == ClientSession.Current.Id;
                    // Every request gets a reply; Accepted is true only for "hello" or a valid
                    // exit.
                    await writer.WriteLineAsync(JsonSerializer.Serialize(new Message("reply", Environment.ProcessId, ClientSession.Current.Id, message?.Command == "hello" || exit)).AsMemory(), timeout.Token);
                    if (exit) quit();
                }
                catch (OperationCanceledException) { }
                catch (IOException) { } catch (JsonException) { } // malformed local challenger senders are ignored.
        });
    }

    internal sealed record Message(string Command, int Pid = 0, string? Session = null, bool Accepted = false);

    internal async Task<Message?> Exchange(Message request)
    {
        // One 2-second budget covers connect, write and read together.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.ConnectAsync(timeout.Token);
        using var reader = new StreamReader(pipe, Encoding.UTF8, false, 1024, true);
        using var writer = new StreamWriter(pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
        await writer.WriteLineAsync(JsonSerializer.Serialize(request).AsMemory(), timeout.Token);
        var raw = await reader.ReadLineAsync(timeout.Token);
        // Null when the server closes the pipe without replying.
        return raw == null ? null : JsonSerializer.Deserialize<Message>(raw);
    }

    /// <summary>
    /// Mutex ownership is tied to a thread, so Dispose must run on the thread that called TryEnter
    /// for ReleaseMutex to succeed.
    /// </summary>
    public void Dispose()
    {
        // The loop must stop before the mutex is released, so no pipe server is still answering
        // after the lease is gone.
        stop.Cancel();
        try { server?.GetAwaiter().GetResult(); }
        catch (OperationCanceledException) { }
        finally { if (owned) { singleInstance.ReleaseMutex(); owned = false; } singleInstance.Dispose(); stop.Dispose(); }
    }
}
