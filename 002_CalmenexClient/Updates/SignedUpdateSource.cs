/*
 * Serves Velopack a release feed built only from a signed manifest and an optional signed delta
 * catalog fetched from one fixed origin. GetReleaseFeed or Restore must run first, because they
 * set the verified state; every later check re-verifies the stored signed bytes against the
 * installed version and the current time. Downloads stream with size bounds, and the result is
 * hash-checked before it is accepted. Snapshot and Restore carry the raw signed bytes so a pending
 * update can be verified again later.
 */
using System.Linq;
using System.IO;
using System.Net.Http;
using Velopack;
using Velopack.Logging;
using Velopack.Sources;

namespace Calmenex.Updates;

/// <summary>
/// Holds raw signed bytes rather than parsed objects so Restore can verify them again; the catalog
/// fields are null when deltas are off.
/// </summary>
internal sealed record UpdateSnapshot(string TargetVersion, byte[] Manifest, byte[] Signature, byte[]? Catalog, byte[]? CatalogSignature);

internal sealed class SignedUpdateSource : IUpdateSource, IDisposable
{
 readonly HttpClient http;
 readonly Uri origin;
 readonly UpdateTrust trust;
 readonly string appId, channel, current;
 /// <summary>
 /// Kept as bytes so each check re-verifies the signatures instead of trusting an earlier parse.
 /// </summary>
 byte[]? payload, signature, catalogPayload, catalogSignature;
 /// <summary>
 /// Set only when the manifest verifies and names a newer version; while null, VerifyCurrent
 /// throws.
 /// </summary>
 ReleaseManifest? verified;
 internal bool FullAttempted { get; private set; }
 internal string CurrentVersion => current;
 internal SignedUpdateSource(Uri origin, string publicKey, string appId, string channel, Version current, bool testKey)
 : this(origin, publicKey, appId, channel, current.ToString(3), testKey){}

 internal SignedUpdateSource(Uri origin, string publicKey, string appId, string channel, string current, bool testKey)
 {
 bool loopback = testKey && origin.Host == "127.0.0.1" && origin.Scheme == Uri.UriSchemeHttp;
 if (!origin.IsAbsoluteUri || ((origin.Scheme != Uri.UriSchemeHttps && !loopback) || origin.UserInfo.Length != 0 || origin.Query.Length != 0 || origin.Fragment.Length != 0 || !origin.AbsolutePath.EndsWith('/'))) throw new InvalidDataException("UNTRUSTED_UPDATE_ORIGIN");
 if (testKey && !loopback)throw new InvalidDataException("TEST_UPDATE_MUST_BE_LOOPBACK");
 // Called only to reject a malformed installed version early; the result is discarded.
 ReleaseVersion.Parse(current);
 this.origin=origin;this.appId=appId;this.channel=channel;this.current=current;
 trust=new(publicKey,appId,channel,testKey);
 // Redirects are off, so every file comes from the checked origin; the 16 KiB buffer cap bounds
 // the whole-body reads of the manifest and its signature.
 http=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(30),MaxResponseContentBufferSize=16*1024};
 }

 public async Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger,string appId,string channel,Guid? stagingId=null,VelopackAsset? latestLocalRelease=null)
 {
 if(appId!=this.appId||channel!=this.channel)throw new InvalidDataException("WRONG_UPDATE_IDENTITY");
 // Clearing state first means a failed fetch or verify leaves nothing from an earlier run usable.
 verified=null;DisableDeltas();
 payload=await http.GetByteArrayAsync(new Uri(origin,"manifest.json")).ConfigureAwait(false);
 signature=await http.GetByteArrayAsync(new Uri(origin,"manifest.sig")).ConfigureAwait(false);
 // The minimum version here is 0.0.0; the comparison with the installed version happens on the
 // next line.
 var plan=trust.Verify(payload,signature,new Version(0,0,0),DateTimeOffset.UtcNow);
 // 当前版本不能被修改后的 manifest 伪造为待更新
 if(ReleaseVersion.Parse(plan.Version).CompareTo(ReleaseVersion.Parse(current))<=0)return new() { Assets=[] };
 verified=plan;
 try{
 catalogPayload=await ReadBounded(new(origin,"delta-catalog.v1.json"),UpdateTrust.CatalogByteLimit).ConfigureAwait(false);
 catalogSignature=await ReadBounded(new(origin,"delta-catalog.v1.sig"),384).ConfigureAwait(false);
 // Any failure while fetching or verifying the catalog lands in the catch, and the feed falls back
 // to the full package.
 var catalog=VerifyCurrentCatalog();logger?.Info($"catalog verified: {catalog.Releases.Length} releases, {catalog.Deltas.Length} edges");
 return new(){Assets=[Asset(plan),..catalog.Deltas.Select(Asset)]};
 }catch(Exception ex){
 // Drops partly fetched catalog bytes so later checks cannot use them.
 DisableDeltas();
 logger?.Warn("catalog unavailable; using signed full: "+ex.Message);
 return new(){Assets=[Asset(plan)]};
 }
 }
 static VelopackAsset Asset(ReleaseManifest value)=>new(){PackageId=value.AppId,Version=SemanticVersion.Parse(value.Version),Type=VelopackAssetType.Full,FileName=value.FileName,SHA256=value.Sha256.ToUpperInvariant(),Size=value.Size};
 /// <summary>
 /// Delta and catalog full assets take the package id from this source, not from the catalog entry.
 /// </summary>
 internal VelopackAsset Asset(CatalogDelta value)=>new(){PackageId=appId,Version=SemanticVersion.Parse(value.TargetVersion),Type=VelopackAssetType.Delta,FileName=value.FileName,SHA256=value.Sha256.ToUpperInvariant(),Size=value.Length};
 internal VelopackAsset Asset(CatalogRelease value)=>new(){PackageId=appId,Version=SemanticVersion.Parse(value.Version),Type=VelopackAssetType.Full,FileName=value.Full.FileName,SHA256=value.Full.Sha256.ToUpperInvariant(),Size=value.Full.Length};
 /// <summary>
 /// Recomputed on each read, so each use re-verifies the manifest.
 /// </summary>
 internal VelopackAsset Target=>Asset(VerifyCurrent());
 internal void BeginDownload()=>FullAttempted=false;

 internal void DisableDeltas(){catalogPayload=null;catalogSignature=null;}

 internal void VerifyTarget(VelopackAsset asset){if(!SameAsset(asset,Target))throw new InvalidDataException("UNVERIFIED_UPDATE_TARGET");}
 /// <summary>
 /// Every field must match, with the hash compared ignoring case; a null on either side gives
 /// false.
 /// </summary>
 internal static bool SameAsset(VelopackAsset a,VelopackAsset b)=>a is not null&&b is not null&&a.PackageId==b.PackageId&&a.Version==b.Version&&a.Type==b.Type&&a.FileName==b.FileName&&a.Size==b.Size&&string.Equals(a.SHA256,b.SHA256,StringComparison.OrdinalIgnoreCase);

 public async Task DownloadReleaseEntry(IVelopackLogger logger,VelopackAsset releaseEntry,string localFile,Action<int>? progress,CancellationToken cancelToken=default)
 {
 // Throws when no release is verified, and re-checks the signature before any network use.
 var target=VerifyCurrent();
 // Velopack 可能使用同样处理 full 与 delta 的源 feed
 CatalogDelta? catalogDelta=null;
 // A full entry must equal the verified target; any other entry must match exactly one catalog
 // delta.
 if(releaseEntry.Type==VelopackAssetType.Full){VerifyTarget(releaseEntry);FullAttempted=true;}
 else{
 catalogDelta=VerifyCurrentCatalog().Deltas.SingleOrDefault(d=>SameAsset(releaseEntry,Asset(d))) ??
 throw new InvalidDataException("UNVERIFIED_UPDATE_ASSET");
 }
 // Size and name come from the verified manifest or catalog, never from the requested entry.
 long size=catalogDelta?.Length??target.Size;
 string file=catalogDelta?.FileName??target.FileName;
 logger?.Info($"download {(catalogDelta is null?"full":"delta")}: {file} ({size} bytes)");
 using var response=await http.GetAsync(new Uri(origin,file),HttpCompletionOption.ResponseHeadersRead,cancelToken);
 response.EnsureSuccessStatusCode();
 // A declared length must equal the expected size; a missing header is allowed, and the read loop
 // enforces the upper bound.
 if(response.Content.Headers.ContentLength is {} header&&header!=size)throw new InvalidDataException("UPDATE_PACKAGE_TAMPERED");
 bool created=false;
 // Any failure here, including the final hash checks, deletes the written file and rethrows.
 try{
 await using var input=await response.Content.ReadAsStreamAsync(cancelToken);
 await using var output=new FileStream(localFile,FileMode.Create,FileAccess.Write,FileShare.None,81920,useAsync:true);
 // Set only after the file opens, so a failed open deletes nothing.
 created=true;
 var buffer=new byte[81920];long total=0;int n;
 while((n=await input.ReadAsync(buffer,cancelToken))!=0){
 total+=n;if(total>size)throw new InvalidDataException("UPDATE_PACKAGE_TAMPERED");
 // Progress is a percentage, e.g. 40,000 of 80,000 bytes gives 50.
 await output.WriteAsync(buffer.AsMemory(0,n),cancelToken);progress?.Invoke((int)(total*100/size));
 }await output.FlushAsync(cancelToken);
 // 接受升级前重验底包
 if(catalogDelta is null)UpdateTrust.VerifyPackage(VerifyCurrent(),localFile);
 else{VerifyCurrentCatalog();UpdateTrust.VerifyCatalogPackage(new(catalogDelta.FileName,catalogDelta.Length,catalogDelta.Sha256),localFile);}
 }catch{if(created&&File.Exists(localFile))File.Delete(localFile);throw;}
 }
 /// <summary>
 /// Verifies again against the installed version and the current time on every call.
 /// </summary>
 internal ReleaseManifest VerifyCurrent()=>verified==null?throw new InvalidDataException("NO_VERIFIED_UPDATE"):trust.Verify(payload!,signature!,current,DateTimeOffset.UtcNow);
 internal DeltaCatalog VerifyCurrentCatalog()=>trust.VerifyCatalog(catalogPayload,catalogSignature,payload,VerifyCurrent(),DateTimeOffset.UtcNow);
 internal void VerifyRestoredPackage(string path){
 var releases=VerifyCurrentCatalog().Releases;
 // A rebuilt package is checked against the last release in the verified catalog list.
 UpdateTrust.VerifyPackageContents(releases[^1],path);
 }
 // Velopack 保留本地 delta 后可能只返回底包
 internal void VerifyBeforeApply(string path){
 var manifest=VerifyCurrent();
 try{UpdateTrust.VerifyPackage(manifest,path);}
 catch(InvalidDataException) when(catalogPayload!=null){VerifyRestoredPackage(path);}
 }
 internal UpdateSnapshot Snapshot()=>new(VerifyCurrent().Version,payload!,signature!,catalogPayload,catalogSignature);
 internal void Restore(UpdateSnapshot snapshot)
 {
 // Resetting first means a failed restore leaves no verified state.
 verified=null;DisableDeltas();
 // Unlike the feed, this uses the installed version as the minimum.
 var plan=trust.Verify(snapshot.Manifest,snapshot.Signature,current,DateTimeOffset.UtcNow);
 // 篡改的 pending.json 不能恢复不同的 release
 if(plan.Version!=snapshot.TargetVersion)throw new InvalidDataException("PENDING_TARGET_MISMATCH");
 payload=snapshot.Manifest;signature=snapshot.Signature;verified=plan;
 // The catalog bytes are not checked here; each use verifies them through VerifyCurrentCatalog.
 catalogPayload=snapshot.Catalog;catalogSignature=snapshot.CatalogSignature;
 }
 async Task<byte[]> ReadBounded(Uri uri,int limit)
 {
 // A separate 30-second token covers the whole read, including the body.
 using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(30));
 using var response=await http.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,timeout.Token).ConfigureAwait(false);
 response.EnsureSuccessStatusCode();
 // Rejects early by the declared length; without a header, the loop check applies.
 if(response.Content.Headers.ContentLength>limit)throw new InvalidDataException("CATALOG_TOO_LARGE");
 using var input=await response.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false);
 using var output=new MemoryStream();var buffer=new byte[8192];int n;
 while((n=await input.ReadAsync(buffer,timeout.Token).ConfigureAwait(false))!=0){
 // Checked before writing, so the buffer never exceeds the limit: with limit 384, holding 380
 // bytes and reading 8 more throws.
 if(output.Length+n>limit)throw new InvalidDataException("CATALOG_TOO_LARGE");
 output.Write(buffer,0,n);
 }
 return output.ToArray();
 }
 public void Dispose()=>http.Dispose();
}
