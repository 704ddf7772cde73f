/*
 * Checks a beta update channel, downloads updates, verifies each downloaded package and hands the
 * update to Velopack to install after the app exits. The update source is either a local folder or
 * a network address, and it needs the embedded public key before it can verify anything. Checking,
 * scheduling and disposal all take one shared semaphore, so only one of them runs at a time. The
 * same file also wraps the native host's device identity behind the signing interfaces. It also
 * fetches a service-status JSON document and rejects any body that is too large or does not match
 * the expected shape.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Text;
using System.Windows;
using Calmenex.PublicApi;
using Calmenex.Updates;
using Velopack;
using Velopack.Locators;
using Velopack.Sources;

namespace Calmenex.Beta;

/// <summary>
/// CanApply is true only after a downloaded package has passed verification and is waiting in
/// pending.
/// </summary>
sealed record BetaUpdateView(string Channel,string Source,string Status,string? AvailableVersion,bool CanApply);

sealed class BetaUpdates:IAsyncDisposable
{
    /// <summary>
    /// source and verify stay null when no key is supplied, which only a local configuration
    /// allows. In that case every check returns without doing anything. test skips UpdateManager
    /// and only reads the release feed.
    /// </summary>
    readonly BetaConfiguration configuration;readonly IUpdateSource? source;readonly Action<string>? verify;string appId;bool test;
    /// <summary>
    /// Once pending is set, later checks return early until the update is scheduled. disposal
    /// caches the one DisposeCore task.
    /// </summary>
    UpdateManager? manager;UpdateInfo? pending;Task? disposal;bool disposed;
    /// <summary>
    /// gate serialises checking, scheduling and disposal. Cancelling lifetime aborts a check that
    /// is still running.
    /// </summary>
    readonly SemaphoreSlim gate=new(1,1);readonly CancellationTokenSource lifetime=new();readonly object disposalGate=new();
    public UpdateOptions Options{get;}
    public BetaUpdateView View{get;private set;}
    public BetaUpdates(BetaConfiguration configuration,string? compiledPublicKey,string current):this(configuration,compiledPublicKey,current,"Calmenex.Client",false){}
    BetaUpdates(BetaConfiguration configuration,string? key,string current,string appId,bool test)
    {
        this.configuration=configuration.Validate();this.appId=appId;this.test=test;
        Options=new UpdateOptions{ExplicitChannel=configuration.UpdateChannel,AllowVersionDowngrade=false};
        // A network source without a key is rejected here. A local source may still run unsigned,
        // with source left null.
        if(!configuration.IsLocal&&string.IsNullOrWhiteSpace(key)) throw new InvalidDataException("BETA_UPDATE_PUBLIC_KEY_REQUIRED");
        if(key is not null)
        {
            if(configuration.IsLocal)
            {
                // The local source takes the file-system path of a file URI, plus the current
                // version for comparison.
                var local=new SignedLocalUpdateSource(new Uri(configuration.UpdateSourceAddress).LocalPath,key,current,appId,configuration.UpdateChannel,test);
                source=local;verify=local.VerifyBeforeApply;
            }
            else
            {
                var net=new SignedUpdateSource(new Uri(configuration.UpdateSourceAddress),key,appId,configuration.UpdateChannel,current,false);
                source=net;verify=net.VerifyBeforeApply;
            }
        }
        // The first status text depends only on whether a verification key was supplied.
        View=new(configuration.UpdateChannel,configuration.UpdateSourceAddress,key is null?"安装包尚未配置更新验证公钥":"尚未检查更新",null,false);
    }
    public async Task CheckAsync(CancellationToken ct=default)
    {
        ObjectDisposedException.ThrowIf(disposed,this);
        if(source is null) return;
        // The linked token trips if either the caller cancels or DisposeCore cancels lifetime.
        using var linked=CancellationTokenSource.CreateLinkedTokenSource(ct,lifetime.Token);
        ct=linked.Token;
        await gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if(pending is not null) return;
            ct.ThrowIfCancellationRequested();
            // The manager is created once, on the first check. A signed network source gets
            // SignedUpdateManager; any other source gets a plain UpdateManager with Options.
            if(!test&&manager is null)manager=source is SignedUpdateSource signed?new SignedUpdateManager(signed,configuration.UpdateChannel):new UpdateManager(source,Options);
            // If the app is not a Velopack install, its AppId differs, or test mode is on, only
            // the feed is read. The first asset's version is then reported, and CanApply stays
            // false.
            if(test||!manager!.IsInstalled||manager.AppId!=appId)
            {
                var feed=await source.GetReleaseFeed(null,appId,configuration.UpdateChannel).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                View=new(configuration.UpdateChannel,configuration.UpdateSourceAddress,feed.Assets.Length==0?"当前已是最新版本":"发现新版本，使用安装包更新流程",feed.Assets.Length==0?null:feed.Assets[0].Version.ToString(),false);
                return;
            }
            var candidate=await manager.CheckForUpdatesAsync().ConfigureAwait(false);ct.ThrowIfCancellationRequested();
            if(candidate is null){View=new(configuration.UpdateChannel,configuration.UpdateSourceAddress,"当前已是最新版本",null,false);return;}
            View=View with{Status="正在下载更新，音频继续运行",AvailableVersion=candidate.TargetFullRelease.Version.ToString()};
            await manager.DownloadUpdatesAsync(candidate,null,ct).ConfigureAwait(false);ct.ThrowIfCancellationRequested();
            // The package is verified at its path under the packages directory, and pending is set
            // only if verification does not throw.
            verify!(PackagePath(candidate));pending=candidate;
            View=View with{Status="更新已下载，退出后安装，下次启动生效",CanApply=true};
        }
        catch(OperationCanceledException) when(ct.IsCancellationRequested){throw;}
        catch{View=new BetaUpdateView(configuration.UpdateChannel,configuration.UpdateSourceAddress,"更新检查或验证失败，继续使用当前版本",null,false);}
        finally{gate.Release();}
    }
    public void ScheduleAfterAudioStopped()
    {
        // This is a synchronous wait, so the calling thread blocks while a check holds the gate.
        // The disposed flag is checked after the gate is acquired.
        gate.Wait();
        try
        {
            ObjectDisposedException.ThrowIf(disposed,this);
            if(test||pending is null||source is null||manager is null)return;
            if(manager is SignedUpdateManager signed)
            {
                // When the signed manager reports failure, pending is kept and CanApply drops to
                // false.
                if(!signed.ScheduleVerifiedAfterExit(pending))View=View with{Status="更新验证失败，已重新下载完整包，下次退出时安装",CanApply=false};
            }
            else{verify!(PackagePath(pending));manager.WaitExitThenApplyUpdates(pending.TargetFullRelease,true,false,null);}
        }
        catch{View=View with{Status="更新验证失败，保留当前版本",CanApply=false};}
        finally{gate.Release();}
    }
    public ValueTask DisposeAsync()
    {
        // The lock makes concurrent or repeated calls share the same DisposeCore task.
        lock(disposalGate)return new ValueTask(disposal??=DisposeCore());
    }
    async Task DisposeCore()
    {
        // disposed is set and lifetime cancelled before waiting, so a check in progress gives up
        // the gate. New checks then throw.
        disposed=true;
        lifetime.Cancel();
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only a source that implements IDisposable is disposed.
            if(source is not IDisposable disposable)return;
            disposable.Dispose();
        }
        finally
        {
            gate.Release();
            // lifetime is disposed only after the gate is released, so nothing in flight still
            // reads its token.
            lifetime.Dispose();
        }
    }
    static string PackagePath(UpdateInfo update)
    {
        // PackagesDir is null outside an installed app. The exception raised then is absorbed by
        // the callers' catch blocks.
        return Path.Combine(VelopackLocator.Current.PackagesDir??throw new InvalidOperationException("INSTALL_REQUIRED"),update.TargetFullRelease.FileName);
    }
}

/// <summary>
/// Account proofs are accepted only for the environment and authority given at construction. The
/// digest is then signed by the native authority under that stored configuration.
/// </summary>
sealed class NativeBetaAccountProofSigner:IBetaAccountProofSigner
{
    IBetaNativeAuthority identity;ApiConfiguration configuration;
    /// <summary>
    /// Device is copied once from the authority's device at construction.
    /// </summary>
    public NativeBetaAccountProofSigner(IBetaNativeAuthority identity,ApiConfiguration configuration){this.identity=identity;this.configuration=configuration;Device=new(identity.Device.DeviceId,identity.Device.PublicKeySpki,identity.Device.DeviceFingerprint);}
    public FeatureDevice Device{get;}
    public ValueTask<byte[]> SignDigestAsync(ApiConfiguration deployment,ReadOnlyMemory<byte> digest,CancellationToken ct)
    {
        if(deployment.Environment!=configuration.Environment||deployment.Authority!=configuration.Authority)throw new ArgumentException("Account/native deployment mismatch");
        return identity.SignSha256Async(configuration,digest,ct);
    }
}

sealed class NativeHostIdentity:IBetaNativeAuthority,IDeviceRequestSigner
{
    readonly Calmenex.Engine.NativeHost host;readonly ApiConfiguration config;bool bound;
    public FeatureDevice Device{get;}
    public string DeviceId=>Device.DeviceId;
    public NativeHostIdentity(Calmenex.Engine.NativeHost host,ApiConfiguration config)
    {
        this.host=host;this.config=config;var pub=host.DevicePublic();var id=host.DeviceId();
        // The device id must equal the hash of the native public key, or construction fails.
        if(DeviceProof.Hash(pub)!=id)throw new InvalidDataException("Device public identity mismatch");
        // The fingerprint is set to the device id itself.
        Device=new FeatureDevice(id,Convert.ToBase64String(pub),id);
    }
    public ValueTask<byte[]> SignSha256Async(ApiConfiguration deployment,ReadOnlyMemory<byte> digest,CancellationToken ct)
    {
        // The deployment must equal the configuration given at construction. The digest must be 32
        // bytes, the size of SHA-256.
        if(deployment!=config||digest.Length!=32)throw new ArgumentException("Device proof deployment/digest mismatch");
        // The digest is copied so that later changes to the caller's memory cannot affect the
        // background signing call.
        var frozen=digest.ToArray();
        return new(Task.Run(()=>{ct.ThrowIfCancellationRequested();return host.SignDigest(frozen);},ct));
    }
    public void Bind(ulong user,string sessionToken)
    {
        DeviceProof.Nonce(sessionToken);
        // The native host is bound to the user together with a hash of the session token's ASCII
        // bytes.
        host.Bind(user,DeviceProof.Hash(Encoding.ASCII.GetBytes(sessionToken)));
        bound=true;
    }
    public Calmenex.Engine.LeaseChallenge Begin()=>host.Begin();
    public int Accept(ulong request,string credential)=>host.Accept(request,credential);
    public int Failure(ulong request,bool revoked)=>host.Failure(request,revoked);
    public void Revoke()
    {
        // Before Bind, Revoke does nothing. After it, a fresh challenge is reported as a revoked
        // failure, and any nonzero result throws.
        if(!bound)return;
        var probe=host.Begin();
        if(host.Failure(probe.RequestId,true)!=0)throw new InvalidOperationException("A1 logout rejection");
    }
    public Calmenex.Engine.HostProjection Project()=>host.Project();
}

sealed record ServiceStatus(long Revision,string State,long UpdatedAt,string Title,string Message);

sealed class ServiceStatusClient:IDisposable
{
    /// <summary>
    /// The 16 KiB limit applies both to the declared content length and to the bytes actually read.
    /// </summary>
    const int Maximum=16*1024;readonly Uri address;readonly HttpClient http;
    /// <summary>
    /// Redirects and cookies are disabled, and each request times out after 10 seconds.
    /// </summary>
    public ServiceStatusClient(BetaConfiguration configuration,HttpMessageHandler? transport=null){address=new(configuration.Validate().ServiceStatusAddress);http=new(transport??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(10)};}
    public static ServiceStatus Parse(ReadOnlyMemory<byte> bytes)
    {
        if(bytes.Length is <=0 or>Maximum)throw new InvalidDataException("Service status size");
        // The decoded string is thrown away; this step only rejects invalid UTF-8 before JSON
        // parsing.
        new UTF8Encoding(false,throwOnInvalidBytes:true).GetString(bytes.Span);
        using var document=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=4});var root=document.RootElement;
        // The raw token must be a positive decimal with no sign, leading zero, fraction or
        // exponent, and it must fit in an Int64. For example "42" passes, while "042", "0" and
        // "4.0" throw.
        long Integer(string name)=>Regex.IsMatch(root.GetProperty(name).GetRawText(),"\\A[1-9][0-9]*\\z")&&root.GetProperty(name).TryGetInt64(out var value)?value:throw new InvalidDataException("Service status integer");
        // A missing or null field gives "". A present field must have at most limit Unicode
        // scalars, contain nothing shaped like <tag>, and have no control character below 32
        // except newline or tab.
        string Text(string name,int limit)=>root.TryGetProperty(name,out var value)&&value.ValueKind!=JsonValueKind.Null?(value.GetString()?.EnumerateRunes().Count()<=limit&&!Regex.IsMatch(value.GetString()!,"<[^>]*>")&&!value.GetString()!.Any(c=>c<32&&c!='\n'&&c!='\t')?value.GetString()!:throw new InvalidDataException("Service status plain text required")):"";
        BetaJson.Unique(root);
        if(root.GetProperty("schema").GetString()!="EVP-STATUS1")throw new InvalidDataException("Service status schema");
        var state=root.GetProperty("state").GetString();if(state is not("HEALTHY"or"DEGRADED"or"UNAVAILABLE"))throw new InvalidDataException("Service status state");
        // updatedAt is optional and becomes 0 when absent, but if present it must pass the same
        // positive-integer rule.
        return new ServiceStatus(Integer("revision"),state!,root.TryGetProperty("updatedAt",out var at)?Integer("updatedAt"):0,Text("title",120),Text("message",2000));
    }
    public async Task<ServiceStatus> ReadAsync(CancellationToken ct=default)
    {
        using var response=await http.GetAsync(address,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // MediaType ignores parameters such as charset. A response without a Content-Length header
        // passes here and is capped while it is read.
        if(response.Content.Headers.ContentType?.MediaType!="application/json"||response.Content.Headers.ContentLength>Maximum)throw new InvalidDataException("Service status envelope");
        using var input=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);using var output=new MemoryStream();var buffer=new byte[2048];int n;
        // The running total is checked before each write, so a chunked body cannot grow past
        // Maximum.
        while((n=await input.ReadAsync(buffer,ct).ConfigureAwait(false))!=0){if(output.Length+n>Maximum)throw new InvalidDataException("Service status size");output.Write(buffer,0,n);}
        return Parse(output.ToArray());
    }
    public void Dispose()=>http.Dispose();
}
