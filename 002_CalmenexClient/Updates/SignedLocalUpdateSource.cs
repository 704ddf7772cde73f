/*
 * Fetches, authenticates and stages application updates from signed sources, then schedules a
 * verified package to apply after the process exits. SignedLocalUpdateSource reads a size-bounded
 * manifest and signature from a local folder, offers at most one newer full package, and re-checks
 * the signature and package hash around each copy. SignedUpdateManager extends the Velopack
 * UpdateManager with a SignedUpdateSource: it serializes its work with a semaphore plus the update
 * lock, prefers a signed delta chain within policy, and otherwise falls back to the signed full
 * package. A pending JSON snapshot is written only after the cached package and Update.exe pass
 * verification, and later checks or the exit scheduler re-verify it before use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Locators;
using Velopack.Logging;
using Velopack.Sources;

namespace Calmenex.Updates;

/// <summary>
/// Update source that keeps the last manifest bytes it read, so every later download or apply step
/// verifies those same bytes again instead of trusting an earlier result.
/// </summary>
sealed class SignedLocalUpdateSource : IUpdateSource
{
    readonly string root, current, appId, channel;
    readonly UpdateTrust trust;
    /// <summary>
    /// Raw manifest and signature from the most recent GetReleaseFeed call; they are replaced on
    /// every feed read.
    /// </summary>
    byte[]? payload, signature;
    /// <summary>
    /// Set only when the feed offered a newer version; null blocks VerifyCurrent and every download
    /// through this source.
    /// </summary>
    ReleaseManifest? verified;

    public SignedLocalUpdateSource(string root, string publicKey, string current, string appId = "Calmenex.LocalUpdateLab", string channel = "local-test", bool testKey = true)
    {
        // Rejects relative paths and paths that begin with two backslashes, so the feed root is a
        // fully qualified path that is not a network share.
        if (!Path.IsPathFullyQualified(root) || root.StartsWith(@"\\", StringComparison.Ordinal))
            throw new InvalidDataException("LOCAL_FEED_REQUIRED");
        this.root = Path.GetFullPath(root);
        this.current = current;
        // Parsed only to fail early on a malformed installed version; the result is discarded.
        ReleaseVersion.Parse(current);
        this.appId = appId;
        this.channel = channel;
        trust = new UpdateTrust(publicKey, appId, channel, testKey);
    }

    public Task<VelopackAssetFeed> GetReleaseFeed(IVelopackLogger logger, string appId, string channel, Guid? stagingId = null, VelopackAsset? latestLocalRelease = null)
    {
        if (appId != this.appId || channel != this.channel) throw new InvalidDataException("WRONG_UPDATE_IDENTITY");
        // Cleared before reading, so a failed read or verify leaves no earlier approval in place.
        verified = null;
        payload = Calmenex.Installation.PackageFiles.ReadBounded(Calmenex.Installation.PackageFiles.FileInRoot(root, "manifest.json"), 16 * 1024);
        signature = Calmenex.Installation.PackageFiles.ReadBounded(Calmenex.Installation.PackageFiles.FileInRoot(root, "manifest.sig"), 1024);
        // Verifies against "0.0.0" rather than the installed version; the newer-than-installed
        // test is done on the next line, and VerifyCurrent later passes the installed version.
        var manifest = trust.Verify(payload, signature, "0.0.0", DateTimeOffset.UtcNow);
        // Equal or older versions give an empty feed and leave verified null. Example: manifest
        // 1.2.0 with installed 1.2.0 compares to 0, so nothing is offered and a later download
        // throws NO_VERIFIED_UPDATE.
        if (ReleaseVersion.Parse(manifest.Version).CompareTo(ReleaseVersion.Parse(current)) <= 0)
            return Task.FromResult(new VelopackAssetFeed { Assets = [] });
        verified = manifest;
        // Publishes exactly one full asset whose fields all come from the signed manifest;
        // DownloadReleaseEntry later requires the requested entry to match these fields.
        return Task.FromResult(new VelopackAssetFeed { Assets = [new VelopackAsset { PackageId = manifest.AppId, Version = SemanticVersion.Parse(manifest.Version), Type = VelopackAssetType.Full, FileName = manifest.FileName, SHA256 = manifest.Sha256.ToUpperInvariant(), Size = manifest.Size }] });
    }

    ReleaseManifest VerifyCurrent()
    {
        if (verified is null) throw new InvalidDataException("NO_VERIFIED_UPDATE");
        // Re-verifies the stored bytes with the installed version and the current time, so an
        // approval that has gone stale since the feed was read fails here.
        return trust.Verify(payload!, signature!, current, DateTimeOffset.UtcNow);
    }

    public async Task DownloadReleaseEntry(IVelopackLogger logger, VelopackAsset releaseEntry, string localFile, Action<int> progress, CancellationToken cancelToken = default)
    {
        var manifest = VerifyCurrent();
        // Every field of the requested entry must equal the signed manifest; the hash compare
        // ignores case because the feed upper-cases it.
        if (releaseEntry.PackageId != manifest.AppId || releaseEntry.Version.ToString() != manifest.Version || releaseEntry.Type != VelopackAssetType.Full || releaseEntry.FileName != manifest.FileName || !string.Equals(releaseEntry.SHA256, manifest.Sha256, StringComparison.OrdinalIgnoreCase) || releaseEntry.Size != manifest.Size)
            throw new InvalidDataException("UNVERIFIED_UPDATE_ASSET");
        var package = Calmenex.Installation.PackageFiles.FileInRoot(root, manifest.FileName);
        // The source file is checked before copying and the copy again afterwards, so both ends
        // are verified.
        UpdateTrust.VerifyPackage(manifest, package);
        var wrote = false;
        try
        {
            // CreateNew fails if localFile already exists; wrote stays false then, so an existing
            // file is not deleted.
            await using (var input = new FileStream(package, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true))
            await using (var output = new FileStream(localFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                // Set only once both streams are open, meaning this call created localFile and
                // owns its cleanup.
                wrote = true;
                await input.CopyToAsync(output, cancelToken);
                await output.FlushAsync(cancelToken);
            }
            VerifyBeforeApply(localFile);
            // Progress is reported just once, at 100, after the copy has passed verification.
            progress?.Invoke(100);
        }
        catch
        {
            // Removes a partial or rejected copy before rethrowing, including on cancellation.
            if (wrote) File.Delete(localFile);
            throw;
        }
    }

    public void VerifyBeforeApply(string localFile)
    {
        UpdateTrust.VerifyPackage(VerifyCurrent(), localFile);
    }
}

sealed class SignedUpdateManager : UpdateManager
{
    readonly SignedUpdateSource signed;
    /// <summary>
    /// While set, AcquireUpdateLock returns a no-op lock, so lock requests made inside a held
    /// update transaction do not try to take the lock a second time.
    /// </summary>
    IDisposable? transaction;
    bool forceFull;
    /// <summary>
    /// Allows one check, download or exit schedule at a time on this instance.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Files to delete in CleanPackagesExcept; case-insensitive to match file paths, and a failed
    /// delete keeps the entry for a later retry.
    /// </summary>
    readonly HashSet<string> temporary = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Read handles on verified delta packages, kept open until the delta apply finishes so the
    /// files cannot be rewritten in between.
    /// </summary>
    readonly List<FileStream> deltaReads = [];
    /// <summary>
    /// Static so the package, Update.exe handles and update lock stay alive for the rest of the
    /// process after an exit apply is scheduled.
    /// </summary>
    static readonly List<IDisposable> exitLeases = [];
    internal SignedUpdateManager(SignedUpdateSource source, string channel, IVelopackLocator? locator = null)
        : base(source, new UpdateOptions { ExplicitChannel = channel, AllowVersionDowngrade = false, MaximumDeltasBeforeFallback = 4 }, locator) { signed = source; }
    string PackagePath(VelopackAsset asset) => Path.Combine(Locator.PackagesDir ?? throw new InvalidOperationException("INSTALL_REQUIRED"), asset.FileName);
    string PendingPath => Path.Combine(Locator.PackagesDir ?? throw new InvalidOperationException("INSTALL_REQUIRED"), ".calmenex-up2-pending.json");
    protected override Task<IDisposable> AcquireUpdateLock() => transaction is null ? base.AcquireUpdateLock() : Task.FromResult<IDisposable>(new BorrowedLock());

    sealed class BorrowedLock : IDisposable { public void Dispose() { } }

    /// <summary>
    /// A restored pending snapshot is returned as a full update without reading the feed; if it is
    /// rejected, the feed is read and deltas are disabled.
    /// </summary>
    public override async Task<UpdateInfo?> CheckForUpdatesAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            EnsureInstalled();
            // Refuses to run when the installed version differs from the version the signed source
            // expects.
            if (CurrentVersion?.ToString() != signed.CurrentVersion) throw new InvalidDataException("INSTALLED_VERSION_MISMATCH");
            using (await base.AcquireUpdateLock().ConfigureAwait(false))
            {
                // Reset on every check so a fallback from an earlier check does not stick.
                forceFull = false;
                string? pendingTarget = null;
                if (File.Exists(PendingPath))
                {
                    try
                    {
                        var pending = ReadPending();
                        // A pending target at or below the installed version is stale, for example
                        // target 2.0.0 after 2.0.0 is already installed, so the file is deleted.
                        if (ReleaseVersion.Parse(pending.TargetVersion).CompareTo(ReleaseVersion.Parse(signed.CurrentVersion)) <= 0)
                        {
                            File.Delete(PendingPath);
                        }
                        else
                        {
                            // Recorded before verification, so even if the pending file is then
                            // rejected the fresh feed must still name the same target version.
                            pendingTarget = pending.TargetVersion;
                            signed.Restore(pending);
                            var asset = signed.Target;
                            if (asset.PackageId != AppId) throw new InvalidDataException("WRONG_UPDATE_IDENTITY");
                            // The read handle blocks writers while the package is verified.
                            using var ignored = OpenRead(PackagePath(asset));
                            signed.VerifyBeforeApply(PackagePath(asset));
                            Log.Info($"restored pending reverified: {asset.Version}");
                            return new UpdateInfo(asset, false, null, null);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Warn("pending rejected; refreshing signed full: " + e.Message);
                        File.Delete(PendingPath);
                        // Any failure in the pending path forces the full package for the rest of
                        // this check.
                        forceFull = true;
                    }
                }
                var feed = await signed.GetReleaseFeed(Log, AppId, Channel).ConfigureAwait(false);
                if (feed.Assets.Length == 0) return null;
                var selected = signed.Target;
                // A pending update whose target differs from the new feed is an error rather than
                // a silent switch to another version.
                if (pendingTarget != null && pendingTarget != selected.Version.ToString())
                    throw new InvalidDataException("PENDING_FULL_TARGET_CHANGED");
                if (forceFull) signed.DisableDeltas();
                return CreateDeltaUpdateStrategy(feed.Assets, null, selected);
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Builds the delta plan from the verified catalog; any failure while planning, including a
    /// missing hop, is logged and gives the full package instead.
    /// </summary>
    protected override UpdateInfo? CreateDeltaUpdateStrategy(VelopackAsset[] feed, VelopackAsset? latestLocalFull, VelopackAsset latestRemoteFull)
    {
        signed.VerifyTarget(latestRemoteFull);
        if (!forceFull)
        {
            try
            {
                var catalog = signed.VerifyCurrentCatalog();
                var current = signed.CurrentVersion;
                if (!catalog.AllowedBaseVersions.Contains(current)) throw new InvalidDataException("DELTA_BASE_NOT_ALLOWED");
                // Single throws unless the catalog lists the installed version exactly once.
                var baselineRelease = catalog.Releases.Single(r => r.Version == current);
                var baseline = signed.Asset(baselineRelease);
                // The local file name replaces the catalog's because the baseline is found by
                // content, not by name.
                baseline.FileName = Path.GetFileName(FindBaseline(baselineRelease));
                // A duplicate base version makes ToDictionary throw, which falls back to full.
                var by = catalog.Deltas.ToDictionary(d => d.BaseVersion, StringComparer.Ordinal);
                var hops = new List<VelopackAsset>();
                long bytes = 0;
                // Walks hops from the installed version; a missing base version throws
                // KeyNotFoundException and falls back to full.
                while (current != catalog.TargetVersion)
                {
                    var delta = by[current];
                    hops.Add(signed.Asset(delta));
                    bytes = checked(bytes + delta.Length);
                    current = delta.TargetVersion;
                }
                // Allows one to four hops whose total size is at most 80% of the full package.
                // Example: full 100 MB with deltas of 70 and 15 MB gives 5×85=425 > 4×100=400, so
                // the full package is used.
                if (hops.Count is < 1 or > 4 || checked(5L * bytes > 4L * latestRemoteFull.Size))
                    throw new InvalidDataException("DELTA_CHAIN_EXCEEDS_POLICY");
                Log.Info($"delta plan: {baselineRelease.Version} -> {catalog.TargetVersion}, {hops.Count} hops, {bytes} bytes");
                return new UpdateInfo(latestRemoteFull, false, baseline, hops.ToArray());
            }
            catch (Exception e) { Log.Warn("using signed full: " + e.Message); }
        }
        return new UpdateInfo(latestRemoteFull, false, null, null);
    }

    /// <summary>
    /// Tries the expected path first, then every .nupkg in the packages folder, and returns the
    /// first file the catalog baseline accepts; verification, I/O and access errors just move on to
    /// the next candidate.
    /// </summary>
    string FindBaseline(CatalogRelease baseline)
    {
        var expected = PackagePath(signed.Asset(baseline));
        foreach (var candidate in new[] { expected }.Concat(Directory.EnumerateFiles(Locator.PackagesDir!, "*.nupkg")).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try { UpdateTrust.VerifyBaseline(baseline, candidate); return candidate; }
            catch (InvalidDataException) { }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        throw new InvalidDataException("DELTA_BASE_MISSING_OR_UNTRUSTED");
    }

    public override async Task DownloadUpdatesAsync(UpdateInfo updates, Action<int>? progress = null, CancellationToken cancelToken = default)
    {
        await gate.WaitAsync(cancelToken).ConfigureAwait(false);
        try
        {
            using var updateLock = await base.AcquireUpdateLock().ConfigureAwait(false);
            // Publishes the held lock so lock requests during DownloadCore get the no-op lock; the
            // finally clears it.
            transaction = updateLock;
            await DownloadCore(updates, progress, cancelToken).ConfigureAwait(false);
        }
        finally { transaction = null; gate.Release(); }
    }

    async Task DownloadCore(UpdateInfo updates, Action<int>? progress, CancellationToken cancelToken)
    {
        // Deleting the old pending file first means a failed download never leaves a stale pending
        // update behind.
        File.Delete(PendingPath);
        signed.VerifyTarget(updates.TargetFullRelease);
        signed.BeginDownload();
        var complete = PackagePath(updates.TargetFullRelease);
        // The base download's partial file is registered for cleanup in the finally.
        temporary.Add(complete + ".partial");
        var completeExists = File.Exists(complete);
        try
        {
            // A cached package is reused only if it still verifies; otherwise it is deleted and
            // the download switches to the full package without deltas.
            if (completeExists)
            {
                try { using var ignored = OpenRead(complete); signed.VerifyBeforeApply(complete); Log.Info("complete cache reverified"); }
                catch (Exception e)
                {
                    Log.Warn("complete cache rejected; downloading signed full: " + e.Message);
                    File.Delete(complete);
                    signed.DisableDeltas();
                    updates = new UpdateInfo(signed.Target, false, null, null);
                }
            }
            await base.DownloadUpdatesAsync(updates, progress, cancelToken).ConfigureAwait(false);
            try { signed.VerifyBeforeApply(complete); }
            catch (Exception e) when (!signed.FullAttempted && !cancelToken.IsCancellationRequested)
            {
                Log.Warn("final cache verification failed; one full fallback: " + e.Message);
                File.Delete(complete);
                signed.DisableDeltas();
                await base.DownloadUpdatesAsync(new UpdateInfo(signed.Target, false, null, null), progress, cancelToken).ConfigureAwait(false);
                signed.VerifyBeforeApply(complete);
            }
            cancelToken.ThrowIfCancellationRequested();
            // The package is verified once more while a read handle blocks writers, and only then
            // are Update.exe and the pending file written.
            using var read = OpenRead(complete);
            signed.VerifyBeforeApply(complete);
            // This catch also deletes the target package, so a failure never leaves an unverified
            // package cached.
            EnsureUpdater(complete);
            SavePending();
            Log.Info($"pending authenticated: {updates.TargetFullRelease.Version}");
        }
        catch { File.Delete(PendingPath); File.Delete(complete); throw; }
        finally { CleanPackagesExcept(complete); }
    }

    /// <summary>
    /// Rebuilds the expected delta plan from the signed catalog and rejects any plan that differs,
    /// then checks the baseline and Update.exe before the base class applies deltas.
    /// </summary>
    protected override async Task DownloadAndApplyDeltaUpdates(UpdateInfo updates, string targetFile, Action<int>? progress, CancellationToken cancelToken)
    {
        var catalog = signed.VerifyCurrentCatalog();
        var expected = CreateDeltaUpdateStrategy([], null, signed.Target)!;
        if (!SignedUpdateSource.SameAsset(updates.BaseRelease!, expected.BaseRelease!) || !updates.DeltasToTarget!.AsSpan().SequenceEqual(expected.DeltasToTarget!, AssetEquality.Instance))
            throw new InvalidDataException("UNVERIFIED_DELTA_PLAN");
        var expectedBase = catalog.Releases.Single(r => r.Version == updates.BaseRelease!.Version.ToString());
        using var baseRead = OpenRead(PackagePath(updates.BaseRelease!));
        UpdateTrust.VerifyBaseline(expectedBase, PackagePath(updates.BaseRelease!));
        using var updaterRead = OpenRead(Locator.UpdateExePath ?? throw new InvalidDataException("UPDATER_MISSING"));
        // The installed Update.exe must match the baseline's lib/app/Squirrel.exe entry in both
        // length and SHA-256.
        var expectedUpdater = expectedBase.Files.Single(f => f.Path == "lib/app/Squirrel.exe");
        if (updaterRead.Length != expectedUpdater.Length || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Security.Cryptography.SHA256.HashData(updaterRead), Convert.FromHexString(expectedUpdater.Sha256)))
            throw new InvalidDataException("UNTRUSTED_NATIVE_UPDATER");
        // Delta packages are temporary and are removed in CleanPackagesExcept.
        foreach (var delta in updates.DeltasToTarget!) temporary.Add(PackagePath(delta));
        try
        {
            await base.DownloadAndApplyDeltaUpdates(updates, targetFile, progress, cancelToken).ConfigureAwait(false);
            // The rebuilt package is checked against the source before it is used any further.
            signed.VerifyRestoredPackage(targetFile);
            var releases = catalog.Releases;
            Log.Info($"restored Files verified: {releases[^1].FileCount}/{releases[^1].FileCount}; before promotion/Update.exe extraction");
        }
        finally { foreach (var reader in deltaReads) reader.Dispose(); deltaReads.Clear(); }
    }

    /// <summary>
    /// Runs the base checksum first, then compares delta packages against the signed catalog and
    /// keeps the handle open on success.
    /// </summary>
    protected override async Task VerifyPackageChecksumAsync(VelopackAsset release, string? filePathOverride = null)
    {
        await base.VerifyPackageChecksumAsync(release, filePathOverride).ConfigureAwait(false);
        if (release.Type == VelopackAssetType.Delta)
        {
            var read = OpenRead(filePathOverride ?? PackagePath(release));
            try
            {
                // Single throws when the catalog has no delta, or more than one, matching this
                // asset.
                var expected = signed.VerifyCurrentCatalog().Deltas.Single(d => SignedUpdateSource.SameAsset(release, signed.Asset(d)));
                if (read.Length != expected.Length || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Security.Cryptography.SHA256.HashData(read), Convert.FromHexString(expected.Sha256)))
                    throw new InvalidDataException("DELTA_PACKAGE_TAMPERED");
                // Locked because this list may be added to from more than one checksum call.
                lock (deltaReads) deltaReads.Add(read);
            }
            catch { read.Dispose(); throw; }
        }
    }

    /// <summary>
    /// Ignores assetToKeep and deletes only the registered temporary files, so cached packages
    /// stay.
    /// </summary>
    protected override void CleanPackagesExcept(string assetToKeep)
    {
        foreach (var file in temporary.ToArray())
        {
            try { File.Delete(file); temporary.Remove(file); }
            catch (IOException e) { Log.Warn("temporary cleanup: " + e.Message); }
            catch (UnauthorizedAccessException e) { Log.Warn("temporary cleanup: " + e.Message); }
        }
    }

    /// <summary>
    /// Returns true when an exit apply was scheduled. Returns false after a rejection, once a fresh
    /// full download has replaced the package and written a new pending file.
    /// </summary>
    internal bool ScheduleVerifiedAfterExit(UpdateInfo pending)
    {
        gate.Wait();
        IDisposable? updateLock = null;
        FileStream? package = null, updater = null;
        try
        {
            // Blocks synchronously on the lock; transaction makes nested lock requests use the
            // no-op lock.
            updateLock = base.AcquireUpdateLock().GetAwaiter().GetResult();
            transaction = updateLock;
            try
            {
                signed.VerifyTarget(pending.TargetFullRelease);
                var path = PackagePath(pending.TargetFullRelease);
                package = OpenRead(path);
                signed.VerifyBeforeApply(path);
                EnsureUpdater(path);
                updater = OpenRead(Locator.UpdateExePath!);
                VerifyUpdater(path, updater);
            }
            catch (Exception e)
            {
                package?.Dispose(); package = null; updater?.Dispose(); updater = null;
                File.Delete(PendingPath);
                Log.Warn("exit verification rejected; refreshing signed full: " + e.Message);
                // The refreshed feed must still name the pending version; otherwise the method
                // throws instead of switching targets.
                var feed = signed.GetReleaseFeed(Log, AppId, Channel).GetAwaiter().GetResult();
                if (feed.Assets.Length == 0 || signed.Target.Version != pending.TargetFullRelease.Version) throw new InvalidDataException("PENDING_FULL_TARGET_CHANGED");
                signed.DisableDeltas();
                File.Delete(PackagePath(signed.Target));
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // Downloads the full package with a 30-second limit while the lock is still held.
                DownloadCore(new UpdateInfo(signed.Target, false, null, null), null, cts.Token).GetAwaiter().GetResult();
                return false;
            }
            Log.Info("exit package and Update.exe reverified; scheduling after process exit");
            WaitExitThenApplyUpdates(pending.TargetFullRelease, silent: true, restart: false);
            // Handing the handles and the lock to the static list keeps them open until the
            // process exits; nulling the locals stops the finally from disposing them.
            lock (exitLeases) { exitLeases.Add(package!); exitLeases.Add(updater!); exitLeases.Add(updateLock!); }
            package = updater = null; updateLock = null;
            return true;
        }
        finally { package?.Dispose(); updater?.Dispose(); updateLock?.Dispose(); transaction = null; gate.Release(); }
    }

    /// <summary>
    /// Keeps an existing Update.exe if it matches the package's embedded copy; otherwise extracts
    /// that copy to a temporary file, moves it into place and checks it again.
    /// </summary>
    void EnsureUpdater(string package)
    {
        var updater = Locator.UpdateExePath ?? throw new InvalidDataException("UPDATER_MISSING");
        if (File.Exists(updater))
        {
            using var exists = OpenRead(updater);
            try { VerifyUpdater(package, exists); return; } catch (InvalidDataException) { }
        }
        var temp = updater + ".up2-partial";
        try
        {
            using (var nupkg = System.IO.Compression.ZipFile.OpenRead(package))
            using (var source = (nupkg.GetEntry("lib/app/Squirrel.exe") ?? throw new InvalidDataException("PACKAGE_UPDATER_MISSING")).Open())
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                source.CopyTo(output);
                // Flushing to disk before the move keeps a half-written updater from replacing the
                // old one.
                output.Flush(true);
            }
            File.Move(temp, updater, true);
            using var created = OpenRead(updater);
            VerifyUpdater(package, created);
        }
        finally { File.Delete(temp); }
    }

    static void VerifyUpdater(string package, FileStream updater)
    {
        using var nupkg = System.IO.Compression.ZipFile.OpenRead(package);
        var entry = nupkg.GetEntry("lib/app/Squirrel.exe") ?? throw new InvalidDataException("PACKAGE_UPDATER_MISSING");
        using var source = entry.Open();
        // Rewinds because the caller's stream may already have been read.
        updater.Position = 0;
        if (updater.Length != entry.Length || !System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(System.Security.Cryptography.SHA256.HashData(updater), System.Security.Cryptography.SHA256.HashData(source)))
            throw new InvalidDataException("UNTRUSTED_NATIVE_UPDATER");
    }

    /// <summary>
    /// FileShare.Read lets others read but not write or delete while the handle is open, which is
    /// what keeps verified files unchanged.
    /// </summary>
    static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.Read);

    UpdateSnapshot ReadPending()
    {
        using var file = OpenRead(PendingPath);
        // Caps the pending file at 6 MiB before deserializing.
        if (file.Length > 6L * 1024 * 1024) throw new InvalidDataException("PENDING_METADATA_TOO_LARGE");
        return System.Text.Json.JsonSerializer.Deserialize<UpdateSnapshot>(file) ?? throw new InvalidDataException("INVALID_PENDING_METADATA");
    }

    /// <summary>
    /// Writes the snapshot to a staging file, flushes it to disk, then moves it over the pending
    /// path so readers see either the old or the new file complete.
    /// </summary>
    void SavePending()
    {
        var staging = PendingPath + ".partial";
        temporary.Add(staging);
        using (var file = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            System.Text.Json.JsonSerializer.Serialize(file, signed.Snapshot());
            file.Flush(true);
        }
        File.Move(staging, PendingPath, true);
    }

    sealed class AssetEquality : IEqualityComparer<VelopackAsset>
    {
        internal static readonly AssetEquality Instance = new();
        public bool Equals(VelopackAsset? x, VelopackAsset? y) => SignedUpdateSource.SameAsset(x, y);
        /// <summary>
        /// Hashes only FileName; equality is left to SameAsset.
        /// </summary>
        public int GetHashCode(VelopackAsset value) => value.FileName.GetHashCode(StringComparison.Ordinal);
    }
}
