/*
 * Keeps offline map regions under one root folder, one subfolder per region with numbered box
 * folders and a region.json record, and installs a new copy by moving its staging folder into
 * place with the old copy set aside as a backup. A download fetches each box as a packed .part
 * file. It resumes that file by Range and If-Range against its .json mark, unpacks it, and records
 * a .done.json mark so a retry skips finished boxes. A refresh patches each box from the version
 * in its manifest and falls back to a full download when the server refuses the patch. Download,
 * patch and remove for one region take the same semaphore from a static dictionary keyed by the
 * region's folder path. All HTTP goes through Request, Send and WithNodes, which turn failures
 * into SMapException and move to the next node unless the status is 4xx.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Dratarel.SMap;

/// <summary>
/// Estimates, downloads, renews, lists and removes offline map regions.
/// <para>
/// Every region lives in its own folder under <see cref="Directory"/>, one numbered
/// subfolder per box, with a region.json record beside them.
/// </para>
/// </summary>
public sealed class SMapOffline
{
    /// <summary>
    /// Settings as given or defaulted; LanguageOf, Request and the node selector all read them.
    /// </summary>
    private readonly SMapOptions options;
    /// <summary>
    /// Either the shared static client or a per-instance wrapper around the given handler; both
    /// have an infinite timeout, so a long download ends only through its cancellation token or a
    /// failure.
    /// </summary>
    private readonly HttpClient client;
    /// <summary>
    /// Gives the node list in order and is told by WithNodes which node failed.
    /// </summary>
    private readonly SMapNodeSelector nodes;
    private readonly SMapTokenProvider tokens;
    /// <summary>
    /// Headers built once from the app identity and the API key and added to every request.
    /// </summary>
    private readonly IReadOnlyDictionary<string, string> identity;
    /// <summary>
    /// Clock for download and expiry times and for the due check; the internal constructor lets it
    /// be replaced.
    /// </summary>
    private readonly Func<DateTimeOffset> now;

    /// <param name="options">Settings; without them the defaults are used.</param>
    public SMapOffline(SMapOptions? options = null) : this(options, null, null)
    {
    }

    /// <summary>Usable to test the storage independently of where the answer came from.</summary>
    internal SMapOffline(SMapOptions? options, Func<DateTimeOffset>? now, SMapNodeSelector? nodes)
    {
        // Everything below reads this.options, not the parameter, so a null argument is covered.
        this.options = options ?? new SMapOptions();
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        // An empty or missing folder setting falls back to DefaultDirectory; a given one is made
        // absolute against the working directory once, so later changes of that directory do not
        // move it.
        Directory = string.IsNullOrEmpty(this.options.OfflineDirectory)
            ? DefaultDirectory
            : Path.GetFullPath(this.options.OfflineDirectory!);
        identity = SMapOptions.IdentityHeaders(SMapAppIdentity.Current, this.options.ApiKey);
        // Without a handler the static shared client is reused; with one, this instance gets its
        // own wrapper.
        client = this.options.HttpHandler is null
            ? DefaultClient.Value
            // A given handler stays open when the wrapper is disposed.
            : new HttpClient(this.options.HttpHandler, disposeHandler: false) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        // An injected selector is used as is; otherwise one is built from the options and the
        // identity headers.
        this.nodes = nodes ?? new SMapNodeSelector(this.options.BaseUrl, this.options.Nodes, this.options.HttpHandler, this.options.Store, this.options.Nearest, identity);
        // The token comes either from a fixed token or from the callback in the options.
        tokens = new SMapTokenProvider(this.options.Token, this.options.GetToken);
    }

    /// <summary>Raised for every step of a download or a patch.</summary>
    public event EventHandler<SMapOfflineProgressEventArgs>? Progress;

    /// <summary>Where the regions are kept.</summary>
    public string Directory { get; }

    /// <summary>Which directory holds the regions when nothing else is known.</summary>
    public static string DefaultDirectory
    {
        // Computed anew on each read.
        get
        {
            // When there is no entry assembly, or it has no name, the folder is named "app".
            var app = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name ?? "app";
            // Any character other than a letter, a digit, '.', '-' or '_' becomes '_', so "My App"
            // gives "My_App".
            var safe = new string(app.Select(c => char.IsLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_').ToArray());
            // DoNotVerify returns the local application data path even if that folder does not
            // exist yet.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
                "Dratarel", "SMap", "Offline", safe.Length == 0 ? "app" : safe);
        }
    }

    /// <summary>
    /// A language set on the region wins over the one resolved from the options.
    /// </summary>
    private string LanguageOf(SMapOfflineRegion region) => region.Language ?? options.ResolvedLanguage;

    /// <summary>What the region measures and the server will accept</summary>
    /// <remarks>Every box is estimated on its own and the parts are added up.
    /// The maximum is the one the server gave with its last answer.</remarks>
    public async Task<SMapOfflineEstimate> EstimateAsync(SMapOfflineRegion region, CancellationToken cancel = default)
    {
        // A null region throws before any request is sent.
        ArgumentNullException.ThrowIfNull(region);
        var language = LanguageOf(region);
        var parts = new List<SMapOfflinePartEstimate>();
        long maxBytes = 0;
        var allowed = true;
        // The boxes are asked one after another, each through WithNodes.
        for (var i = 0; i < region.Bounds.Count; i++)
        {
            // The query carries the box index, so each answer covers one box only.
            var query = SMapOfflineFiles.Query(region, i, language);
            var json = await WithNodes(node => GetJson(new Uri(node + "/v1/offline/estimate?" + query), cancel), cancel).ConfigureAwait(false);
            // Missing or non-numeric fields read as 0 and false through Long and Bool.
            parts.Add(new SMapOfflinePartEstimate(Long(json["tiles"]), Long(json["bytes"]), Bool(json["fits"])));
            // Overwritten on every box, so the value from the last answer is kept; with no boxes
            // it stays 0.
            maxBytes = Long(json["max_bytes"]);
            // Starts true and is ANDed, so one refusing answer makes the whole region refused.
            allowed &= Bool(json["allowed"]);
        }
        // Two boxes of 1000 and 2500 bytes give 3500 bytes; Fits is true only when every part
        // fits.
        return new SMapOfflineEstimate(
            parts.Sum(p => p.Tiles), parts.Sum(p => p.Bytes), maxBytes, parts.All(p => p.Fits), allowed, parts);
    }

    /// <summary>Fetch a region and install it in place of any earlier copy</summary>
    /// <remarks>A region of more than one box is estimated first and refused when the key may not
    /// download or a box is larger than one region file may be.
    /// On failure the parts already taken are kept, so a retry asks for what is missing.</remarks>
    public async Task<SMapOfflineInfo> DownloadAsync(SMapOfflineRegion region, IProgress<SMapOfflineProgress>? progress = null, CancellationToken cancel = default)
    {
        // A null region throws before the gate is taken.
        ArgumentNullException.ThrowIfNull(region);
        // The key is the region's full folder path, shared by every instance in the process
        // through the static Locks.
        var gate = Locks.GetOrAdd(Path.Combine(Directory, region.Id), _ => new SemaphoreSlim(1, 1));
        // The wait comes before the try, so a cancelled wait never releases a gate it did not
        // take.
        await gate.WaitAsync(cancel).ConfigureAwait(false);
        try
        {
            // The root folder is created here because a download may be the first thing written
            // there.
            System.IO.Directory.CreateDirectory(Directory);
            var language = LanguageOf(region);
            // Box folders and packed files are numbered from 1 to this count.
            var count = region.Bounds.Count;
            // Byte sizes per box, used only for progress totals.
            var sizes = new long[count];
            // Only a region of several boxes is estimated; a single box learns its size from the
            // answer.
            if (count > 1)
            {
                var estimate = await EstimateAsync(region, cancel).ConfigureAwait(false);
                if (!estimate.Allowed)
                {
                    // Status 403 is set on the error so callers see a refusal, not a network
                    // failure.
                    throw new SMapException(SMapErrorKind.Http, "This map key may not download offline regions", null, 403);
                }
                // Pairs each part with its index; when every part fits, the default tuple has a
                // null P.
                var over = estimate.Parts.Select((p, n) => (P: p, N: n)).FirstOrDefault(x => !x.P.Fits);
                if (over.P is not null)
                {
                    // Boxes are counted from 1 in the message to match the folder numbers.
                    throw new SMapException(
                        SMapErrorKind.Http,
                        "box " + (over.N + 1) + " of the region is larger than one region file may be (" + over.P.Bytes + " bytes)",
                        null,
                        413);
                }
                for (var i = 0; i < count; i++)
                {
                    // The estimates become the progress total, so progress can be reported across
                    // every box.
                    sizes[i] = estimate.Parts[i].Bytes;
                }
            }
            // The answer is read into one folder which is kept only once every part has arrived:
            // a region file is never left standing at its place half read. On a repeated try the
            // same folder is taken over, so the parts already received are not fetched again.
            var fresh = Path.Combine(Directory, region.Id + ".new");
            // One ETag per box, in box order, stored in the record at install.
            var etags = new List<string>();
            // Keeps the first date an answer or resume mark gives; later boxes do not replace it.
            DateTimeOffset? firstDate = null;
            // Bytes of the boxes before the current one, added to its own progress.
            long done = 0;
            for (var i = 0; i < count; i++)
            {
                var query = SMapOfflineFiles.Query(region, i, language);
                var part = fresh;
                // Box folders inside the staging folder are named "1", "2" and so on.
                var partDir = System.IO.Path.Combine(part, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture));
                var doneFile = System.IO.Path.Combine(partDir, ".done.json");
                // Null when the mark is missing or cannot be read, which forces a new fetch of
                // this box.
                var before = ReadDone(doneFile);
                Started last;
                // The part already held for this query is not asked again.
                // Any other answer is set down first and filled in again.
                if (before is not null && before.Query == query)
                {
                    // The folder already unpacked for this exact query is kept without a request.
                    last = before;
                }
                else
                {
                    // A folder left by another query is cleared so old files do not mix with the
                    // new unpack.
                    if (System.IO.Directory.Exists(partDir))
                    {
                        System.IO.Directory.Delete(partDir, true);
                    }
                    // The packed file sits beside the region folders as id.N.part, so it survives
                    // a failed try and Fetch can resume it.
                    var file = Path.Combine(Directory, region.Id + "." + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture) + ".part");
                    // A C# for loop has one shared loop variable and done changes later, so the
                    // callback gets its own copies.
                    var index = i;
                    var already = done;
                    // If a node fails mid-body, the next node gets the same file and mark and asks
                    // with Range for the rest.
                    last = await WithNodes(node => Fetch(new Uri(node + "/v1/offline/region?" + query), query, file, (received, total) =>
                    {
                        // Only with one box is the total taken from the answer, because no
                        // estimate filled sizes.
                        if (count == 1)
                        {
                            sizes[0] = total; // a single box is not estimated; its size comes from the answer
                        }
                        // With boxes estimated at 1000 and 2500 bytes and 500 bytes of box 2
                        // received, this reports 1500 of 3500.
                        var value = new SMapOfflineProgress(region.Id, index + 1, count, already + received, sizes.Sum());
                        progress?.Report(value);
                        Progress?.Invoke(this, new SMapOfflineProgressEventArgs(value));
                    }, cancel), cancel).ConfigureAwait(false);
                    // The packed file is unpacked into the box folder only after Fetch has checked
                    // its full length.
                    using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        SMapOfflineFiles.Untar(input, partDir);
                    }
                    // The mark is written after the unpack, so it marks this box as done only once
                    // its files are down.
                    File.WriteAllText(doneFile, JsonSerializer.Serialize(new { query = last.Query, etag = last.ETag, date = last.Date?.ToUnixTimeMilliseconds() }));
                    // The packed file is removed only after its parts and their mark are down.
                    File.Delete(file);
                    // The resume mark of the packed file goes with it, so a later download starts
                    // this box afresh.
                    File.Delete(file + ".json");
                }
                // A box taken over from an earlier try adds the ETag it recorded then.
                etags.Add(last.ETag);
                firstDate ??= last.Date;
                // Progress offset for the next box: after box 1 of 1000 and 2500 bytes this is
                // 1000.
                done = sizes.Take(i + 1).Sum();
            }
            // When no answer carried a Date header, the current time is the download time.
            return Install(region, language, fresh, etags, firstDate ?? now());
        }
        finally
        {
            // Released on success and failure, so a failed download does not block a retry or a
            // removal.
            gate.Release();
        }
    }

    /// <summary>Bring a region up to date: patched where the server allows it, otherwise downloaded again.</summary>
    public async Task<SMapOfflineInfo> RefreshAsync(
        string id,
        IProgress<SMapOfflineProgress>? progress = null,
        CancellationToken cancel = default)
    {
        // An invalid id and a missing or unreadable record both end here with InvalidArgument.
        var info = await GetAsync(id).ConfigureAwait(false)
            ?? throw new SMapException(SMapErrorKind.InvalidArgument, "no offline region \"" + id + "\"");
        SMapOfflineInfo? patched = null;
        // Only a ready region is patched; any other state goes straight to a full download.
        if (info.State == SMapOfflineState.Ready)
        {
            patched = await PatchAsync(info, progress, cancel).ConfigureAwait(false);
        }
        // Null means the patch was refused or could not start, so the region is downloaded in
        // full.
        if (patched is not null)
        {
            return patched;
        }
        // DownloadAsync takes the gate on its own, after PatchAsync has released it.
        return await DownloadAsync(info.Region, progress, cancel).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the region cannot be patched, so RefreshAsync falls back to a download.
    /// </summary>
    private async Task<SMapOfflineInfo?> PatchAsync(
        SMapOfflineInfo info,
        IProgress<SMapOfflineProgress>? progress,
        CancellationToken cancel)
    {
        var region = info.Region;
        // The same gate as DownloadAsync and RemoveAsync for this region.
        var gate = Locks.GetOrAdd(Path.Combine(Directory, region.Id), _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(cancel).ConfigureAwait(false);
        // Staging folder for the patched copy, deleted in the finally block whatever the outcome.
        var fresh = Path.Combine(Directory, region.Id + ".patch");
        try
        {
            var target = Path.Combine(Directory, region.Id);
            var count = region.Bounds.Count;
            var versions = new string[count];
            var hashes = new string[count];
            for (var i = 0; i < count; i++)
            {
                // Each box's current manifest gives the version and style hash the patch has to
                // start from.
                var manifestFile = Path.Combine(target, (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                    SMapTileSources.Str("patch", "manifest"));
                // A box without a manifest cannot be patched; the caller then downloads in full.
                if (!File.Exists(manifestFile)) return null;
                var manifestText = File.ReadAllText(manifestFile);
                var version = SMapOfflineFiles.ArchiveVersion(manifestText);
                // Without an archive version in a manifest there is nothing to patch from.
                if (version is null) return null;
                versions[i] = version;
                hashes[i] = SMapOfflineFiles.StyleHash(manifestText);
            }
            var language = LanguageOf(region);
            // Leftovers of an earlier patch are cleared before the folder is created again.
            Delete(fresh);
            System.IO.Directory.CreateDirectory(fresh);
            var etags = new List<string>();
            DateTimeOffset? firstDate = null;
            // Counts boxes the server reports as unchanged; if it reaches count, nothing is
            // installed.
            var upToDate = 0;
            for (var i = 0; i < count; i++)
            {
                var number = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                // The query names the version and style hash this box holds now.
                var query = SMapOfflineFiles.PatchQuery(region, i, language, versions[i], hashes[i]);
                // The patch archive is kept inside the staging folder and removed again after it
                // is applied.
                var tar = Path.Combine(fresh, number + ".patch.tar");
                var index = i;
                // The flag is true when the server answers with the configured up-to-date status
                // and sends no body.
                var (etag, date, same) = await WithNodes(node =>
                    FetchPatch(new Uri(node + SMapTileSources.Str("services", "offlinePatch") + "?" + query), tar, (received, total) =>
                    {
                        // Unlike a download, progress counts only the current box's bytes.
                        var value = new SMapOfflineProgress(region.Id, index + 1, count, received, total);
                        progress?.Report(value);
                        Progress?.Invoke(this, new SMapOfflineProgressEventArgs(value));
                    }, cancel), cancel).ConfigureAwait(false);

                etags.Add(etag);
                firstDate ??= date;
                if (same)
                {
                    upToDate++;
                    // An unchanged box is copied whole from the installed copy, so the staging
                    // folder holds every box.
                    CopyDirectory(Path.Combine(target, number), Path.Combine(fresh, number));
                    continue;
                }
                // Builds the new box folder from the old one and the patch; a version mismatch or
                // missing old files throw with the conflict status.
                ApplyPatch(Path.Combine(target, number), tar, Path.Combine(fresh, number + ".patch"), Path.Combine(fresh, number), versions[i]);
                // The archive and its unpacked folder are removed so they are not installed with
                // the region.
                TryDelete(tar);
                Delete(Path.Combine(fresh, number + ".patch"));
            }
            // Nothing changed: the files stay and only the record gets a new time.
            if (upToDate == count)
            {
                // The staging folder is dropped before renewing, since the installed files stay as
                // they are.
                Delete(fresh);
                // Only the record's times change; the files and ETags stay.
                return Renew(info, now());
            }
            // When at least one box changed, the staging folder replaces the installed copy like a
            // download.
            return Install(region, language, fresh, etags, firstDate ?? now());
        }
        // A refused patch falls back to the full download.
        catch (SMapException error) when (error.Status == SMapTileSources.Int("patch", "conflictStatus") || error.Status == 404 || error.Message.Contains(SMapTileSources.Str("patch", "conflictCode"), StringComparison.Ordinal))
        {
            // The configured conflict status, 404, or the conflict code in the message mean the
            // server will not patch, so the caller downloads in full; any other error propagates.
            return null;
        }
        finally
        {
            // Runs after Install has moved the folder away too, so it only removes what a failure
            // left behind.
            Delete(fresh);
            gate.Release();
        }
    }

    /// <summary>Builds the new part folder from the old one and the unpacked patch</summary>
    internal static void ApplyPatch(string oldDir, string patchTar, string unpackDir, string newDir, string? fromVersion)
    {
        // The patch section of the tile-source settings names the files a patch and a box use.
        var p = (JsonObject)SMapTileSources.Contract["patch"]!;
        // Throws if the settings lack the name asked for.
        string Name(string q) => p[q]!.GetValue<string>();
        IReadOnlyList<string> names;
        using (var input = new FileStream(patchTar, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            // Returns the names of the entries unpacked from the patch archive.
            names = SMapOfflineFiles.Untar(input, unpackDir, new[] { Name("manifest") });
        }
        // Reads from the patch manifest and the unpacked names where the patch starts, which files
        // it replaces, its archive and what it removes.
        var parts = SMapTileSources.PatchParts(File.ReadAllText(Path.Combine(unpackDir, Name("manifest"))), names);
        // The start version is compared only when both sides know one.
        if (fromVersion is not null && parts.From is not null && parts.From != fromVersion)
        {
            // The conflict status makes PatchAsync fall back to a full download.
            throw new SMapException(SMapErrorKind.Http, "the patch starts at " + parts.From + ", not " + fromVersion, null, SMapTileSources.Int("patch", "conflictStatus"));
        }
        var archive = Path.Combine(oldDir, Name("regionArchive"));
        var manifestFile = Path.Combine(oldDir, Name("manifest"));
        // Without the old archive and manifest nothing can be patched, and the conflict status
        // again leads to a full download.
        if (!File.Exists(archive) || !File.Exists(manifestFile))
        {
            throw new SMapException(SMapErrorKind.Format, "the region file is not complete", null, SMapTileSources.Int("patch", "conflictStatus"));
        }
        System.IO.Directory.CreateDirectory(newDir);
        var old = Path.GetFullPath(oldDir);
        // Every old file is carried over except the archive, the manifest, the resume mark and the
        // files the patch replaces.
        foreach (var file in System.IO.Directory.EnumerateFiles(old, "*", SearchOption.AllDirectories))
        {
            // Made relative with '/' so it compares with the patch's names; on Windows "a\b.png"
            // becomes "a/b.png".
            var relative = Path.GetRelativePath(old, file).Replace(Path.DirectorySeparatorChar, '/');
            if (relative == Name("regionArchive") || relative == Name("manifest") || relative == ".done.json" || parts.Replaces.Contains(relative))
            {
                continue;
            }
            // Converted back to the platform separator to build the target path.
            var copy = Path.Combine(newDir, relative.Replace('/', Path.DirectorySeparatorChar));
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy, true);
        }
        // Replaced files come from the unpacked patch and overwrite nothing already copied, since
        // those were skipped above.
        foreach (var replaced in parts.Replaces)
        {
            var copy = Path.Combine(newDir, replaced.Replace('/', Path.DirectorySeparatorChar));
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(Path.Combine(unpackDir, replaced.Replace('/', Path.DirectorySeparatorChar)), copy, true);
        }
        // Writes the new archive from the old one, the patch archive and the removed entries, and
        // returns the total that goes into the manifest.
        var total = SMapPmtilesPatch.PatchFile(archive, Path.Combine(unpackDir, parts.Archive), parts.Removed, Path.Combine(newDir, Name("regionArchive")));
        // The new file and the new size go in together.
        var manifest = JsonNode.Parse(File.ReadAllText(manifestFile)) as JsonObject ?? new JsonObject();
        // The old manifest, or an empty object if it is not one, is merged with the patch manifest
        // and the new total.
        File.WriteAllText(Path.Combine(newDir, Name("manifest")), SMapTileSources.PatchedManifest(manifest, parts.Manifest, total).ToJsonString());
    }

    /// <summary>Every file copied into where it was asked, subfolders of any depth</summary>
    private static void CopyDirectory(string from, string to)
    {
        // Made absolute so GetRelativePath keeps every file's subpath under the target.
        var source = Path.GetFullPath(from);
        System.IO.Directory.CreateDirectory(to);
        foreach (var file in System.IO.Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(to, Path.GetRelativePath(source, file));
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            // Existing files at the target are overwritten.
            File.Copy(file, copy, true);
        }
    }

    /// <remarks>Every part keeps its files; only the record gets the new time and expiry</remarks>
    private SMapOfflineInfo Renew(SMapOfflineInfo info, DateTimeOffset at)
    {
        // Renew is called inside PatchAsync and so under the region's gate.
        var dir = Path.Combine(Directory, info.Id);
        var file = Path.Combine(dir, "region.json");
        // The stored ETags are kept; a record without an array gives an empty list and a null
        // entry becomes "".
        var etags = JsonNode.Parse(File.ReadAllText(file))?["etags"] is JsonArray array
            ? array.Select(n => n?.ToString() ?? "").ToList()
            : new List<string>();
        // The shortest validity among the box manifests wins: 14 and 30 days give 14; with no
        // manifest found it is 30.
        var valid = Enumerable.Range(1, info.Region.Bounds.Count)
            .Select(i => Path.Combine(dir, i.ToString(System.Globalization.CultureInfo.InvariantCulture), "manifest.json"))
            .Where(File.Exists)
            .Select(f => SMapOfflineFiles.ValidDays(File.ReadAllText(f)))
            .DefaultIfEmpty(30).Min();
        // The state is set to Ready along with the new download and expiry times.
        var renewed = info with { DownloadedAt = at, ExpiresAt = SMapOfflineFiles.ExpiresAt(at, valid), State = SMapOfflineState.Ready };
        // Written beside the record and moved over it, so region.json is never left half written
        // at its place.
        var temp = file + ".new";
        File.WriteAllText(temp, SMapOfflineFiles.InfoJson(renewed, etags));
        File.Move(temp, file, true);
        // Read again to pick up the size Read measures; if it cannot be read, the built record is
        // returned.
        return Read(info.Id) ?? renewed;
    }

    /// <summary>The answer: its etag, the server's marked time and whether there is nothing to install</summary>
    private async Task<(string ETag, DateTimeOffset? Date, bool UpToDate)> FetchPatch(Uri url, string file, Action<long, long> report, CancellationToken cancel)
    {
        using var request = await Request(url, cancel).ConfigureAwait(false);
        using var response = await Send(request, cancel).ConfigureAwait(false);
        // An answer without an ETag gives "".
        var etag = response.Headers.ETag?.ToString() ?? "";
        // The up-to-date status has no body to save.
        if ((int)response.StatusCode == SMapTileSources.Int("patch", "upToDateStatus"))
        {
            return (etag, response.Headers.Date, true);
        }
        // Zero when the answer gives no length; the length check below is then skipped.
        var total = response.Content.Headers.ContentLength ?? 0;
        var done = 0L;
        report(0, total);
        try
        {
            // FileMode.Create truncates anything left from an earlier try; patches are not
            // resumed.
            using var output = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None);
            using var input = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            var buffer = new byte[262_144];
            while (true)
            {
                var got = await input.ReadAsync(buffer, cancel).ConfigureAwait(false);
                if (got <= 0) break;
                await output.WriteAsync(buffer.AsMemory(0, got), cancel).ConfigureAwait(false);
                done += got;
                // The total shown is at least what has arrived, so progress never passes 100% when
                // the length is unknown or too small.
                report(done, Math.Max(total, done));
            }
        }
        catch (Exception error) when ((error is IOException && !cancel.IsCancellationRequested) || error is HttpRequestException)
        {
            // Status 0 is not 4xx, so WithNodes tries the next node; a cancelled read propagates
            // as is.
            throw new SMapException(SMapErrorKind.Network, "the patch download stopped: " + error.Message, url.AbsoluteUri, 0, error);
        }
        // A body cut short ends as a network error, which WithNodes treats as a node failure.
        if (total > 0 && done != total)
        {
            throw new SMapException(SMapErrorKind.Network, "the patch download stopped at " + done + " of " + total + " bytes", url.AbsoluteUri);
        }
        return (etag, response.Headers.Date, false);
    }

    /// <summary>All regions, in a stable order</summary>
    public Task<IReadOnlyList<SMapOfflineInfo>> ListAsync() =>
        Task.Run(() => (IReadOnlyList<SMapOfflineInfo>)ReadAll().OrderBy(r => r.Id, StringComparer.Ordinal).ToList());

    /// <summary>One region's record, or none. No network: the files already kept are re-read.</summary>
    public Task<SMapOfflineInfo?> GetAsync(string id)
    {
        // Reading runs on the thread pool because Read touches the disk and may delete an expired
        // region's files.
        return Task.Run(() =>
        {
            // An invalid id returns null without any disk access.
            if (!SMapOfflineRegion.IsValidId(id))
            {
                return null;
            }
            return Read(id);
        });
    }

    /// <summary>Remove a region; a region that does not exist is ignored</summary>
    public async Task RemoveAsync(string id)
    {
        // Invalid ids are ignored without touching the disk, as are unknown ids further down.
        if (!SMapOfflineRegion.IsValidId(id))
        {
            return;
        }
        // The same gate as downloading and renewing, so a download is never left publishing
        // a region that has just been removed.
        var gate = Locks.GetOrAdd(Path.Combine(Directory, id), _ => new SemaphoreSlim(1, 1));
        // This wait has no cancellation token, so a removal waits for a running download or patch
        // to finish.
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await Task.Run(() =>
            {
                // The installed copy, then the staging folders of download, backup and patch;
                // errors are swallowed, so removal is best effort.
                Delete(Path.Combine(Directory, id));
                Delete(Path.Combine(Directory, id + ".new"));
                Delete(Path.Combine(Directory, id + ".old"));
                Delete(Path.Combine(Directory, id + ".patch"));
                // The packed parts of an interrupted download and their marks.
                if (System.IO.Directory.Exists(Directory))
                {
                    // The pattern matches the packed parts id.N.part and their id.N.part.json
                    // marks.
                    foreach (var part in System.IO.Directory.EnumerateFiles(Directory, id + ".*.part*"))
                    {
                        TryDelete(part);
                    }
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Storage taken by all region files</summary>
    public Task<long> UsageAsync() =>
        Task.Run(() => System.IO.Directory.Exists(Directory) ? Size(Directory) : 0L);

    /// <summary>Refresh what is close enough to the end of its time.</summary>
    /// <remarks>A region that fails is left as it is and does not stop the others.</remarks>
    public async Task<IReadOnlyList<SMapOfflineInfo>> RefreshDueAsync(CancellationToken cancel = default)
    {
        // One time for every due check, so the list is judged against a single moment.
        var at = now();
        // ListAsync goes through Read, so an expired region has already lost its files here.
        var due = (await ListAsync().ConfigureAwait(false)).Where(r => SMapOfflineFiles.DueForRefresh(r, at)).ToList();
        var done = new List<SMapOfflineInfo>();
        foreach (var region in due)
        {
            try
            {
                // Regions are refreshed one after another; a cancellation propagates because it is
                // not among the caught kinds.
                done.Add(await RefreshAsync(region.Id, null, cancel).ConfigureAwait(false));
            }
            catch (Exception error) when (error is SMapException || error is IOException || error is HttpRequestException)
            {
                // Try again at the next opportunity; the copy kept is still good.
            }
        }
        // Holds only the regions that refreshed; failed ones are left out.
        return done;
    }

    /// <summary>Regions whose data is ready to draw from</summary>
    public IReadOnlyList<SMapOfflineInfo> ReadyRegions() =>
        ReadAll().Where(r => r.State == SMapOfflineState.Ready).ToList();

    /// <summary>Whether a region is fully downloaded and still within its period</summary>
    public bool IsReady(string id) => PartDirectories(id) is { Count: > 0 };

    /// <summary>Each part, once its file is down and its copy is complete; nothing before that</summary>
    internal IReadOnlyList<string>? PartDirectories(string id)
    {
        // Only a Ready record counts; a missing, unreadable or expired one gives null.
        if (!SMapOfflineRegion.IsValidId(id) || Read(id) is not { State: SMapOfflineState.Ready } info)
        {
            return null;
        }
        var dir = Path.Combine(Directory, id);
        // Box folders that do not exist are skipped, so the list can be shorter than the box
        // count.
        return Enumerable.Range(1, info.Region.Bounds.Count)
            .Select(i => Path.Combine(dir, i.ToString(System.Globalization.CultureInfo.InvariantCulture)))
            .Where(System.IO.Directory.Exists)
            .ToList();
    }

    private IEnumerable<SMapOfflineInfo> ReadAll()
    {
        // No root folder yet means no regions, not an error.
        if (!System.IO.Directory.Exists(Directory))
        {
            return Array.Empty<SMapOfflineInfo>();
        }
        // Folders whose names are not valid ids, and those Read rejects, are left out.
        return System.IO.Directory.EnumerateDirectories(Directory)
            .Select(Path.GetFileName)
            .Where(n => n is not null && SMapOfflineRegion.IsValidId(n))
            .Select(n => Read(n!))
            .OfType<SMapOfflineInfo>()
            .ToList();
    }

    /// <summary>
    /// Returns null for a missing, unreadable or foreign record, and clears an expired region's
    /// files.
    /// </summary>
    private SMapOfflineInfo? Read(string id)
    {
        var dir = Path.Combine(Directory, id);
        var file = Path.Combine(dir, "region.json");
        // A region folder without a record, for example one still being set up, counts as absent.
        if (!File.Exists(file))
        {
            return null;
        }
        string text;
        try
        {
            text = File.ReadAllText(file);
        }
        catch (IOException)
        {
            return null; // being written or removed
        }
        // The current size of the folder and the clock go in, so the state and size are worked out
        // at read time.
        var info = SMapOfflineFiles.ReadInfo(text, Size(dir), now());
        // A record whose id differs from its folder name is not trusted as this region.
        if (info is null || info.Region.Id != id)
        {
            return null; // a directory holding other content
        }
        // An expired region may not be served. Its files are removed in passing;
        // only the record stays, and the size is counted again.
        if (info.State == SMapOfflineState.Expired &&
            System.IO.Directory.EnumerateFileSystemEntries(dir).Any(p => Path.GetFileName(p) != "region.json"))
        {
            // Listed before deleting so the enumeration does not run over entries being removed.
            foreach (var entry in System.IO.Directory.EnumerateFileSystemEntries(dir).Where(p => Path.GetFileName(p) != "region.json").ToList())
            {
                if (System.IO.Directory.Exists(entry))
                {
                    Delete(entry);
                }
                else
                {
                    TryDelete(entry);
                }
            }
            // Recounted after the deletes, so the record reports the few bytes left.
            return info with { Bytes = Size(dir) };
        }
        return info;
    }

    /// <summary>
    /// Expects a folder per box with a manifest.json in the staging folder; a missing manifest
    /// throws and nothing is moved.
    /// </summary>
    private SMapOfflineInfo Install(SMapOfflineRegion region, string language, string fresh, IReadOnlyList<string> etags, DateTimeOffset downloadedAt)
    {
        // The region expires with the part that runs out first.
        var manifests = Enumerable.Range(1, region.Bounds.Count)
            .Select(i => File.ReadAllText(Path.Combine(fresh, i.ToString(System.Globalization.CultureInfo.InvariantCulture), "manifest.json"))).ToList();
        // The resume marks are not part of the finished copy.
        foreach (var mark in System.IO.Directory.EnumerateFiles(fresh, ".done.json", SearchOption.AllDirectories).ToList())
        {
            // A mark that cannot be deleted stays inside the installed copy and is ignored.
            TryDelete(mark);
        }
        // Language from the first box's manifest, tiles summed over boxes, expiry from the
        // shortest validity; bytes stay 0 here because Read measures them.
        var info = new SMapOfflineInfo(region, SMapOfflineState.Ready, SMapOfflineFiles.Language(manifests[0], language),
            manifests.Sum(SMapOfflineFiles.Tiles), 0, downloadedAt, SMapOfflineFiles.ExpiresAt(downloadedAt, manifests.Min(SMapOfflineFiles.ValidDays)));
        // The record is written inside the staging folder so it arrives together with the data in
        // one move.
        File.WriteAllText(Path.Combine(fresh, "region.json"), SMapOfflineFiles.InfoJson(info, etags));
        var final = Path.Combine(Directory, region.Id);
        var backup = Path.Combine(Directory, region.Id + ".old");
        // A backup left by an earlier failed install is removed so the move below has a free name.
        Delete(backup);
        if (System.IO.Directory.Exists(final))
        {
            // The installed copy is moved aside, not deleted, so it can come back if the next move
            // fails.
            System.IO.Directory.Move(final, backup);
        }
        try
        {
            // On success the new copy takes the region's place in one directory move.
            System.IO.Directory.Move(fresh, final);
        }
        catch (IOException)
        {
            // The earlier copy is put back and the error rethrown, so the region is not left
            // missing.
            if (System.IO.Directory.Exists(backup))
            {
                System.IO.Directory.Move(backup, final);
            }
            throw;
        }
        // Deleted only after the new copy is in place.
        Delete(backup);
        // Read again so the size and state come from the installed files.
        return Read(region.Id) ?? throw new SMapException(SMapErrorKind.Format, "the region could not be kept");
    }

    /// <summary>Bytes taken by a file or by everything under a directory; what cannot be read counts nothing</summary>
    private static long Size(string path)
    {
        // Unreadable parts count as 0 so a file removed during the walk does not fail the whole
        // sum.
        try
        {
            if (File.Exists(path))
            {
                // A single file counts its own length.
                return new FileInfo(path).Length;
            }
            return System.IO.Directory.Exists(path)
                ? System.IO.Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).Sum(f =>
                {
                    try
                    {
                        return new FileInfo(f).Length;
                    }
                    catch (IOException)
                    {
                        // A file deleted between listing and measuring throws
                        // FileNotFoundException, an IOException, and counts 0.
                        return 0L;
                    }
                })
                : 0L;
        }
        catch (IOException)
        {
            return 0L;
        }
    }

    /// <summary>
    /// Deletes a directory tree; a missing directory is left alone and errors are swallowed.
    /// </summary>
    private static void Delete(string dir)
    {
        try
        {
            if (System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.Delete(dir, true);
            }
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            // Left for the next removal.
        }
    }

    /// <summary>
    /// File.Delete does not throw for a missing file, so only locked or protected files are left.
    /// </summary>
    private static void TryDelete(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException)
        {
            // Left for the next removal.
        }
    }

    /// <summary>The mark a finished or started part left behind, or none when it cannot be read</summary>
    private static Started? ReadDone(string file)
    {
        try
        {
            // A missing file or content that is not a JSON object gives null.
            if (!File.Exists(file) || JsonNode.Parse(File.ReadAllText(file)) is not JsonObject mark)
            {
                return null;
            }
            // The date is optional and read as Unix milliseconds; any other value leaves it null.
            DateTimeOffset? date = mark["date"] is JsonValue value && value.TryGetValue<long>(out var millis)
                ? DateTimeOffset.FromUnixTimeMilliseconds(millis)
                : null;
            // A missing query or etag throws NullReferenceException and a wrong type
            // InvalidOperationException; both become null below.
            return new Started(mark["query"]!.GetValue<string>(), mark["etag"]!.GetValue<string>(), date);
        }
        catch (Exception error) when (error is IOException || error is JsonException || error is InvalidOperationException || error is NullReferenceException)
        {
            return null;
        }
    }

    /// <summary>One packed part, resumed where an earlier try for the same query stopped</summary>
    private async Task<Started> Fetch(Uri url, string query, string part, Action<long, long> report, CancellationToken cancel)
    {
        // The mark beside the packed file records which query and ETag the bytes so far belong to.
        var meta = part + ".json";
        var mark = ReadDone(meta);
        // Only a mark for the same query with its file still present allows a resume.
        var before = mark is not null && mark.Query == query && File.Exists(part) ? mark : null;
        var have = before is not null ? new FileInfo(part).Length : 0L;
        using var request = await Request(url, cancel).ConfigureAwait(false);
        // An empty file is fetched whole rather than with a Range from 0.
        if (before is not null && have > 0)
        {
            request.Headers.TryAddWithoutValidation("Range", "bytes=" + have.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-");
            // If-Range makes the server send the rest only while the ETag still matches; otherwise
            // it sends the whole answer again with 200.
            request.Headers.TryAddWithoutValidation("If-Range", before.ETag);
        }
        using var response = await Send(request, cancel).ConfigureAwait(false);
        // Only a 206 answer appends; a 200 starts the file over even when a Range was sent.
        var resumed = response.StatusCode == HttpStatusCode.PartialContent;
        // The raw header is the fallback when the typed ETag cannot be parsed; without either the
        // answer is refused, since resuming needs it.
        var etag = response.Headers.ETag?.ToString()
            ?? (response.Headers.TryGetValues("ETag", out var values) ? values.FirstOrDefault() : null)
            ?? throw new SMapException(SMapErrorKind.Http, "the region answer has no ETag", url.AbsoluteUri);
        long total;
        DateTimeOffset? date;
        if (resumed)
        {
            // The full size comes from Content-Range: with 4000 of 10000 bytes held, the answer
            // says 10000 and counting starts at 4000.
            total = response.Content.Headers.ContentRange?.Length
                ?? throw new SMapException(SMapErrorKind.Http, "the region answer has no size", url.AbsoluteUri);
            // A resumed answer keeps the date of the first answer, from the mark.
            date = before!.Date;
        }
        else
        {
            // A fresh answer must state its length, since completeness is checked against it.
            total = response.Content.Headers.ContentLength
                ?? throw new SMapException(SMapErrorKind.Http, "the region answer has no size", url.AbsoluteUri);
            date = response.Headers.Date;
            // The mark is written before the body, so a transfer that breaks off can be resumed by
            // the next try.
            File.WriteAllText(meta, JsonSerializer.Serialize(new { query, etag, date = date?.ToUnixTimeMilliseconds() }));
        }
        var done = resumed ? have : 0L;
        report(done, total);
        try
        {
            // Append adds to the held bytes; Create discards them.
            using var output = new FileStream(part, resumed ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
            using var input = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
            var buffer = new byte[262_144];
            while (true)
            {
                var got = await input.ReadAsync(buffer, cancel).ConfigureAwait(false);
                if (got <= 0) break;
                await output.WriteAsync(buffer.AsMemory(0, got), cancel).ConfigureAwait(false);
                done += got;
                report(done, total);
            }
        }
        catch (IOException error) when (!cancel.IsCancellationRequested)
        {
            throw new SMapException(SMapErrorKind.Network, "the region download stopped: " + error.Message, url.AbsoluteUri, 0, error);
        }
        catch (HttpRequestException error)
        {
            throw new SMapException(SMapErrorKind.Network, "the region download stopped: " + error.Message, url.AbsoluteUri, 0, error);
        }
        // The whole file is compared, so the held part and the new bytes together must match the
        // total.
        var length = new FileInfo(part).Length;
        if (length != total)
        {
            // Ends as a network error, so WithNodes tries the next node, which can resume from the
            // bytes already held.
            throw new SMapException(SMapErrorKind.Network, "the region download stopped at " + length + " of " + total + " bytes", url.AbsoluteUri);
        }
        return new Started(query, etag, date);
    }

    /// <summary>
    /// Used for the per-box estimate answer only.
    /// </summary>
    private async Task<JsonObject> GetJson(Uri url, CancellationToken cancel)
    {
        using var request = await Request(url, cancel).ConfigureAwait(false);
        using var response = await Send(request, cancel).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        try
        {
            // Valid JSON that is not an object is refused too.
            return JsonNode.Parse(text) as JsonObject
                ?? throw new SMapException(SMapErrorKind.Http, "the estimate is not a JSON object", url.AbsoluteUri);
        }
        catch (JsonException error)
        {
            // Status 0 means WithNodes treats a garbled answer as a node failure and asks the next
            // node.
            throw new SMapException(SMapErrorKind.Http, "the estimate is not JSON", url.AbsoluteUri, 0, error);
        }
    }

    private async Task<HttpRequestMessage> Request(Uri url, CancellationToken cancel)
    {
        string? token = null;
        try
        {
            // The token wait can be cancelled even if the provider itself cannot.
            token = await tokens.CurrentAsync().WaitAsync(cancel).ConfigureAwait(false);
        }
        catch (SMapException) when (!string.IsNullOrEmpty(options.ApiKey))
        {
            // The key alone is sent.
        }
        // A new message each time, because an HttpRequestMessage can be sent only once.
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // no-cache asks caches along the way not to answer from a stored copy.
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        // The assembly version to three parts, or "1" when it has none.
        request.Headers.TryAddWithoutValidation("User-Agent", "sMap-Windows/" + (typeof(SMapOffline).Assembly.GetName().Version?.ToString(3) ?? "1"));
        foreach (var (name, value) in identity)
        {
            request.Headers.TryAddWithoutValidation(name, value);
        }
        if (!string.IsNullOrEmpty(token))
        {
            // Only a non-empty token adds the header; with a failed token and an API key, the
            // identity headers alone are sent.
            request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        }
        return request;
    }

    /// <summary>The answer when it succeeded; otherwise the server's message as an error</summary>
    private async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken cancel)
    {
        HttpResponseMessage response;
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so downloads stream instead of
            // being buffered whole.
            response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        }
        catch (HttpRequestException error)
        {
            // Status 0 marks a network failure, so WithNodes moves to the next node.
            throw new SMapException(SMapErrorKind.Network, error.Message, request.RequestUri?.AbsoluteUri, 0, error);
        }
        catch (OperationCanceledException error) when (!cancel.IsCancellationRequested)
        {
            // A cancellation not asked for by the caller counts as a timeout; the caller's own
            // cancellation propagates unchanged.
            throw new SMapException(SMapErrorKind.Timeout, "no answer in time from", request.RequestUri?.AbsoluteUri, 0, error);
        }
        var status = (int)response.StatusCode;
        // Any 2xx answer is returned undisposed; the caller disposes it.
        if (status >= 200 && status < 300)
        {
            return response;
        }
        string body;
        try
        {
            // The body is read only to build the error message.
            body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        }
        catch (HttpRequestException)
        {
            body = "";
        }
        // The failed answer is disposed here because it is never handed back.
        response.Dispose();
        string? message = null;
        try
        {
            // A JSON object with a string message gives that message; anything else leaves it
            // null.
            message = (JsonNode.Parse(body) as JsonObject)?["message"]?.GetValue<string>();
        }
        catch (Exception error) when (error is JsonException || error is InvalidOperationException)
        {
            // Not a JSON answer; the body itself is reported.
        }
        // Prefers the JSON message, then the raw body, then "HTTP" and the status, such as "HTTP
        // 502".
        throw new SMapException(SMapErrorKind.Http, message ?? (string.IsNullOrWhiteSpace(body) ? "HTTP " + status : body), request.RequestUri?.AbsoluteUri, status);
    }

    /// <summary>Asks each node in turn until one answers; a refusal is the same on every node</summary>
    private async Task<T> WithNodes<T>(Func<string, Task<T>> call, CancellationToken cancel)
    {
        SMapException? last = null;
        // Nodes are tried in the order the selector gives.
        foreach (var node in await nodes.NodesAsync().ConfigureAwait(false))
        {
            cancel.ThrowIfCancellationRequested();
            // The trimmed form is passed to the call, but the original string is what gets
            // demoted.
            var trimmed = SMapNodeSelector.Trim(node);
            try
            {
                return await call(trimmed).ConfigureAwait(false);
            }
            catch (SMapException error) when (error.Status >= 400 && error.Status < 500)
            {
                // A 4xx refusal would be the same on every node, so it ends the search at once.
                throw;
            }
            catch (SMapException error)
            {
                // The last error is kept to be thrown if no node answers.
                last = error;
                // Other failures, including status 0 for network errors and timeouts, demote the
                // node before the next is tried.
                nodes.Demote(node);
            }
        }
        // With an empty node list there is no last error, so a generic network error is thrown.
        throw last ?? new SMapException(SMapErrorKind.Network, "no map node answered");
    }

    private static long Long(JsonNode? node)
    {
        // A whole JSON number is taken as is.
        if (node is JsonValue value && value.TryGetValue<long>(out var whole))
        {
            return whole;
        }
        // A fractional number is truncated, so 12.9 gives 12; strings, null and other kinds give
        // 0.
        return node is JsonValue number && number.TryGetValue<double>(out var real) ? (long)real : 0L;
    }

    /// <summary>
    /// Only a JSON true gives true; missing fields and strings such as "true" give false.
    /// </summary>
    private static bool Bool(JsonNode? node) => node is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    /// <summary>
    /// Created on first use and shared by every instance that has no handler of its own.
    /// </summary>
    private static readonly Lazy<HttpClient> DefaultClient = new(() =>
        new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
        {
            // No client timeout; Send reports any cancellation not from the caller's token as a
            // timeout.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        });

    /// <summary>
    /// One semaphore per region folder path, shared process-wide and compared ordinally, so
    /// differently cased paths get separate gates.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Locks = new(StringComparer.Ordinal);

    /// <summary>What was asked for a part, with the etag and the server's time of the answer</summary>
    private sealed record Started(string Query, string ETag, DateTimeOffset? Date);
}
