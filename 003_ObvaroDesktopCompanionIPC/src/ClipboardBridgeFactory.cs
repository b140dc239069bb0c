using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Obvaro.Desktop.Companion.IPC
{
    /// <summary>
    /// Builds a ClipboardBridge for a write payload, choosing stream mode when every leaf can be
    /// fetched over HTTP with a token, and pre-fetch into a per-session %TEMP% directory otherwise.
    /// </summary>
    internal static class ClipboardBridgeFactory
    {
        public static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        // Every session writes into its own %TEMP%\obvaro-clip-<guid>
        // directory. Per-session dirs stay alive until the sweep retires them.
        private const string TempDirPrefix = "obvaro-clip-";
        /// <summary>
        /// The sweep compares this age against each directory's LastWriteTimeUtc, so a directory
        /// written within the last 24h always survives.
        /// </summary>
        private static readonly TimeSpan TempDirMaxAge = TimeSpan.FromHours(24);
        /// <summary>
        /// Set to 1 by Interlocked.Exchange on the first BuildAsync call, which makes the sweep run
        /// at most once per process, even when calls overlap.
        /// </summary>
        private static int _sweptOnce;

        /// <summary>
        /// Pre-fetch every write leaf into the session temp dir, preserving
        /// the leaf path structure so nested files and folders survive intact.
        ///
        /// Each invocation creates a fresh session dir
        /// (%TEMP%\obvaro-clip-<guid>) instead of wiping a shared folder.
        /// Prior-session dirs are retained and reaped by the startup sweep
        /// once they are older than 24h. Folder leaves are pre-materialized
        /// as directories so empty folders round-trip on paste.
        ///
        /// No OS clipboard writes happen here: the bridge and a
        /// BridgeBuildResult are returned to the caller, which is expected
        /// to write the bridge to the clipboard.
        /// </summary>
        public static async Task<(ClipboardBridge Bridge, BridgeBuildResult Result)> BuildAsync(
            ClipboardWritePayload payload,
            bool probeSizes = true,
            bool exposePathFormats = true,
            Func<bool>? suppressPathWhenTrue = null)
        {
            // First run of a fresh process also does the one-time sweep of
            // stale obvaro-clip-* dirs from previous sessions.
            SweepStaleTempDirs();

            // Stream mode gate: if every leaf is a flat file with a download
            // URL and a per-address Bearer token, the files are streamed over
            // HTTP without materialising them in %TEMP% first. Anything that
            // doesn't fit (folders, missing tokens, empty selection) falls
            // back to the pre-fetch path below.
            string? streamReason;
            // Any operation other than exactly "cut" (including null or "Cut") is treated as a
            // copy.
            var op = payload.Operation == "cut" ? ClipboardFormats.DropEffect.Move : ClipboardFormats.DropEffect.Copy;
            var leaves = payload.Items.Select(c => new ClipboardLeaf
            {
                Name = c.Name,
                IsFolder = string.Equals(c.Kind, "folder", StringComparison.OrdinalIgnoreCase),
                Size = c.Size,
                DownloadUrl = c.DownloadUrl,
                Address = c.Address,
                ModifiedFileTime = ParseModifiedToFileTime(c.Modified),
            }).ToList();
            // TokensByAddress is keyed by leaf address and consumed directly.
            var tokens = payload.TokensByAddress;
            // The gate rejects the whole selection when any one leaf fails, so mixed selections
            // always take the pre-fetch path.
            var streamable = EvaluateStreamGate(leaves, tokens, out streamReason);
            if (!streamable && !string.IsNullOrEmpty(streamReason))
            {
                Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: stream mode rejected — {streamReason}");
            }
            if (streamable)
            {
                // Pre-resolve authoritative file sizes via a GET that only
                // reads the headers. On probe failure each leaf keeps the
                // size from the selection metadata.
                if (probeSizes) await CorrectSizesViaHeadAsync(leaves, tokens);
                Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: stream mode — {leaves.Count} files, no TEMP roundtrip (op={payload.Operation}, probeSizes={probeSizes})");
                // Stream mode reports Failures = 0 because nothing has been downloaded yet, and
                // any errors surface later when the streams are read.
                var bridge = new ClipboardBridge(leaves, tokens, op, payload.InternalJson, exposePathFormats, suppressPathWhenTrue);
                return (bridge, new BridgeBuildResult { Mode = "stream", Count = leaves.Count, Files = leaves.Count, Failures = 0 });
            }

            Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: pre-fetch mode — {leaves.Count} leaves (op={payload.Operation})");

            // Each call gets a fresh GUID-named directory, so concurrent or repeated builds never
            // overwrite files an earlier paste may still be reading.
            var sessionDir = Path.Combine(Path.GetTempPath(), TempDirPrefix + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sessionDir);

            // topLevelPaths is the set of entries handed to the bridge as
            // top-level clipboard entries.
            var topLevelPaths = new List<string>();
            // The comparison is case-insensitive to match Windows paths, so "A.txt" and "a.txt"
            // collapse to one top-level entry.
            var topLevelSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Track failures so the caller can decide whether to proceed.
            var failures = 0;
            var fileCount = 0; // count of leaf files actually materialized

            // 1. Pre-materialize folders so they survive as directories on paste.
            for (var fi = 0; fi < leaves.Count; fi++)
            {
                var leaf = leaves[fi];
                if (!leaf.IsFolder)
                    continue;
                // Each segment is sanitised separately, so "a/b" becomes sessionDir\a\b and
                // separators can never appear inside one segment.
                var folderParts = leaf.Name
                    .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(MakeSafeFileName)
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToArray();
                if (folderParts.Length == 0)
                    continue;
                var folderLocalPath = Path.Combine(new[] { sessionDir }.Concat(folderParts).ToArray());
                // MakeSafeFileName does not strip "..", so a name like "../x" would otherwise
                // resolve outside the session directory.
                if (!IsUnderDirectory(sessionDir, folderLocalPath))
                {
                    Companion.Utils.Logger.Log.Error($"ClipboardBridgeFactory: folder leaf '{leaf.Name}' resolves outside the session dir");
                    failures++;
                    continue;
                }
                try
                {
                    Directory.CreateDirectory(folderLocalPath);
                }
                catch (Exception ex)
                {
                    Companion.Utils.Logger.Log.Error($"ClipboardBridgeFactory: failed to create folder '{folderLocalPath}': {ex.Message}", ex);
                    failures++;
                    continue;
                }

                // A folder leaf becomes a top-level entry only when its path
                // had one part.
                if (folderParts.Length == 1 && topLevelSet.Add(folderLocalPath))
                    topLevelPaths.Add(folderLocalPath);
            }

            for (var idx = 0; idx < leaves.Count; idx++)
            {
                var leaf = leaves[idx];
                if (leaf.IsFolder)
                    continue;

                var pathParts = leaf.Name
                    .Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                // A name made only of separators (for example "/") has no parts and is counted as
                // a failure.
                if (pathParts.Length == 0)
                {
                    failures++;
                    continue;
                }

                var safeParts = pathParts.Select(MakeSafeFileName).ToArray();
                // The file counts as top-level only when its name has a single segment, so
                // "a/b.txt" is nested even if no "a" folder leaf exists.
                var isTopLevelFile = safeParts.Length == 1;

                // Top-level file: download with an "<idx>-" prefix, then
                // rename to the clean name.
                // Nested file: preserve the relative structure under the
                // session root so paste recreates the same tree.
                string localPath;
                string finalPath;
                if (isTopLevelFile)
                {
                    var safeName = safeParts[0];
                    // The "<idx>-" prefix keeps two leaves with the same name from writing to one
                    // file at the same time. For example, leaf 3 "x.txt" downloads to "3-x.txt"
                    // and is then renamed to "x.txt".
                    localPath = Path.Combine(sessionDir, $"{idx}-{safeName}");
                    // An earlier leaf's clean name may be this download name: a '_' in front
                    // keeps the finished file from being overwritten.
                    while (topLevelSet.Contains(localPath))
                        localPath = Path.Combine(sessionDir, "_" + Path.GetFileName(localPath));
                    finalPath = Path.Combine(sessionDir, safeName);
                    if (!IsUnderDirectory(sessionDir, localPath) || !IsUnderDirectory(sessionDir, finalPath))
                    {
                        Companion.Utils.Logger.Log.Error($"ClipboardBridgeFactory: leaf {idx} '{leaf.Name}' resolves outside the session dir");
                        failures++;
                        continue;
                    }
                }
                else
                {
                    var relativeNested = Path.Combine(safeParts);
                    localPath = Path.Combine(sessionDir, relativeNested);
                    finalPath = localPath;
                    if (!IsUnderDirectory(sessionDir, localPath))
                    {
                        Companion.Utils.Logger.Log.Error($"ClipboardBridgeFactory: leaf {idx} '{leaf.Name}' resolves outside the session dir");
                        failures++;
                        continue;
                    }
                    try
                    {
                        var parentDir = Path.GetDirectoryName(localPath);
                        if (!string.IsNullOrEmpty(parentDir))
                            Directory.CreateDirectory(parentDir);
                    }
                    catch (Exception ex)
                    {
                        Companion.Utils.Logger.Log.Error($"ClipboardBridgeFactory: failed to create parent dir for '{localPath}': {ex.Message}", ex);
                        failures++;
                        continue;
                    }
                }

                Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: downloading leaf {idx} '{leaf.Name}' to '{localPath}'");
                bool ok;
                try
                {
                    // The download helper takes a path relative to %TEMP%, for example
                    // "obvaro-clip-<guid>\a\b.txt".
                    var relativePath = Path.GetRelativePath(Path.GetTempPath(), localPath);
                    ok = await IEndPoint.Utils.download(leaf.DownloadUrl!, relativePath);
                }
                catch (Exception ex)
                {
                    Companion.Utils.Logger.Log.Error($"ClipboardBridgeFactory: download threw for leaf {idx} '{leaf.Name}': {ex.Message}", ex);
                    failures++;
                    continue;
                }

                // A true result is not enough on its own, so the file must also exist at the
                // expected path before it counts.
                if (!ok || !File.Exists(localPath))
                {
                    Companion.Utils.Logger.Log.Error($"ClipboardBridgeFactory: download failed for leaf {idx} '{leaf.Name}' (ok={ok}, exists={File.Exists(localPath)})");
                    failures++;
                    continue;
                }

                // Rename the <idx>- prefixed top-level file to its clean name.
                if (isTopLevelFile && !string.Equals(finalPath, localPath, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // If a later leaf has the same clean name, it deletes the earlier file
                        // here, so the last leaf with that name wins.
                        if (File.Exists(finalPath))
                            File.Delete(finalPath);
                        File.Move(localPath, finalPath);
                    }
                    catch (Exception ex)
                    {
                        Companion.Utils.Logger.Log.Verbose($"ClipboardBridgeFactory: rename '{localPath}' -> '{finalPath}' failed, using original: {ex.Message}");
                        // If the rename fails, the prefixed file is kept, so the paste shows
                        // "<idx>-name" rather than losing the file.
                        finalPath = localPath;
                    }
                }

                fileCount++;
                // A duplicate finalPath is already listed, so the set keeps the paste list free of
                // repeats.
                if (isTopLevelFile && topLevelSet.Add(finalPath))
                    topLevelPaths.Add(finalPath);
            }

            // The build succeeds as long as at least one top-level entry exists, and partial
            // failures are only reported through Failures.
            if (topLevelPaths.Count == 0)
            {
                Companion.Utils.Logger.Log.Error($"ClipboardBridgeFactory: no top-level entries materialized (failures={failures})");
                throw new InvalidOperationException("All downloads failed");
            }

            // Return the bridge + result to the caller, which is responsible
            // for writing the bridge to the clipboard.
            var prebuilt = new ClipboardBridge(topLevelPaths, op, payload.InternalJson, leaves);
            return (prebuilt, new BridgeBuildResult { Mode = "prefetch", Count = topLevelPaths.Count, Files = fileCount, Failures = failures });
        }

        /// <summary>
        /// Startup sweep: delete every obvaro-clip-* directory in %TEMP%
        /// whose LastWriteTimeUtc is older than TempDirMaxAge. Runs once
        /// per process via Interlocked. Deletion errors are swallowed (a
        /// destination app may still hold a file lock — those dirs simply
        /// stay until the next sweep).
        /// </summary>
        private static void SweepStaleTempDirs()
        {
            // Exchange returns the old value, so only the first caller sees 0 and goes on to
            // sweep.
            if (Interlocked.Exchange(ref _sweptOnce, 1) != 0)
                return;
            try
            {
                var tempRoot = Path.GetTempPath();
                var cutoff = DateTime.UtcNow - TempDirMaxAge;
                foreach (var dir in Directory.EnumerateDirectories(tempRoot, TempDirPrefix + "*"))
                {
                    try
                    {
                        var info = new DirectoryInfo(dir);
                        // A directory's LastWriteTimeUtc changes when entries are added or
                        // removed, not when nested file contents change.
                        if (info.LastWriteTimeUtc < cutoff)
                            info.Delete(true);
                    }
                    catch (Exception ex)
                    {
                        Companion.Utils.Logger.Log.Verbose($"ClipboardBridgeFactory: could not remove stale temp '{dir}': {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                Companion.Utils.Logger.Log.Verbose($"ClipboardBridgeFactory: temp-dir sweep failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns true only for paths strictly inside baseDir. The trailing separator stops
        /// "clip-abc" from matching "clip-abcd", and the length check rejects baseDir itself.
        /// </summary>
        private static bool IsUnderDirectory(string baseDir, string path)
        {
            var root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar))
                root += Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(path);
            return full.Length > root.Length && full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Replaces each invalid character with '_'. "." and ".." contain no invalid characters and
        /// pass through unchanged.
        /// </summary>
        private static string MakeSafeFileName(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            return new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// Stream-mode eligibility. All leaves must be flat files with a
        /// download URL and a Bearer token resolvable by leaf.Address.
        /// Returns true and a null reason when the selection can be streamed
        /// over HTTP without any TEMP materialisation. Returns false with
        /// the rejection reason otherwise — the caller falls back to
        /// pre-fetch into TEMP.
        ///
        /// Tokens are matched by exact equality of leaf.Address with the
        /// token key.
        /// </summary>
        private static bool EvaluateStreamGate(IReadOnlyList<ClipboardLeaf> leaves, Dictionary<string, string> tokens, out string? reason)
        {
            if (tokens == null || tokens.Count == 0)
            {
                reason = "no tokens supplied (add-in didn't reach setAuthenticatedFetcher, or all token fetches failed)";
                return false;
            }
            if (leaves.Count == 0)
            {
                reason = "empty selection";
                return false;
            }
            foreach (var leaf in leaves)
            {
                if (leaf.IsFolder)
                {
                    reason = $"folder leaf '{leaf.Name}' present (folders must pre-fetch)";
                    return false;
                }
                if (string.IsNullOrEmpty(leaf.DownloadUrl))
                {
                    reason = $"leaf '{leaf.Name}' has no downloadUrl";
                    return false;
                }
                // A name containing a separator needs a directory on paste, which only the
                // pre-fetch path creates.
                if (leaf.Name.Contains('/') || leaf.Name.Contains('\\'))
                {
                    reason = $"leaf '{leaf.Name}' has nested path (only flat top-level names stream)";
                    return false;
                }
                if (string.IsNullOrEmpty(leaf.Address))
                {
                    reason = $"leaf '{leaf.Name}' has no address";
                    return false;
                }
                // The lookup uses the dictionary's own comparer, which is case-sensitive unless
                // the payload deserialiser created it otherwise.
                if (!tokens.ContainsKey(leaf.Address))
                {
                    reason = $"leaf '{leaf.Name}' address '{leaf.Address}' has no token in payload";
                    return false;
                }
            }
            reason = null;
            return true;
        }

        /// <summary>
        /// Convert ISO-8601 leaf.Modified into a Win32 FILETIME (100-ns
        /// ticks since 1601-01-01 UTC). Returns null on any parse failure.
        /// </summary>
        private static long? ParseModifiedToFileTime(string? iso)
        {
            if (string.IsNullOrEmpty(iso)) return null;
            // AssumeUniversal treats a timestamp with no offset as UTC, and AdjustToUniversal
            // normalises the result to UTC.
            if (!DateTimeOffset.TryParse(
                iso,
                null,
                System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                out var dt)) return null;
            // ToFileTimeUtc throws for dates before 1601, and this catch turns that into null.
            try { return dt.UtcDateTime.ToFileTimeUtc(); }
            catch { return null; }
        }

        /// <summary>
        /// Stream-gate only: parallel probe of every leaf to learn its
        /// authoritative ContentLength. HttpCompletionOption.ResponseHeadersRead
        /// means the remote body goes unread — only the Content-Length
        /// header is consumed. Each probe is cancelled after 15 seconds.
        ///
        /// On per-leaf timeout / non-success status / network failure the
        /// leaf keeps its previous Size value. On success the leaf's Size is
        /// overwritten with the probe value.
        /// </summary>
        private static readonly HttpClient _sizeProbeClient = new(new HttpClientHandler { AllowAutoRedirect = true })
        {
            // This timeout and the per-request 15 s token both bound a probe, and whichever fires
            // first cancels it.
            Timeout = TimeSpan.FromSeconds(15),
        };

        private static async Task CorrectSizesViaHeadAsync(List<ClipboardLeaf> leaves, Dictionary<string, string> tokens)
        {
            Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: probing {leaves.Count} file size(s) via headers-only GET");
            var tasks = new Task<long>[leaves.Count];
            for (int i = 0; i < leaves.Count; i++)
            {
                var leaf = leaves[i];
                // A missing token or URL yields -1, which the loop below reads as "keep the
                // metadata size".
                if (!tokens.TryGetValue(leaf.Address!, out var authHeader) || string.IsNullOrEmpty(leaf.DownloadUrl))
                {
                    tasks[i] = Task.FromResult(-1L);
                    continue;
                }
                tasks[i] = ProbeContentLengthAsync(leaf.DownloadUrl, authHeader, leaf.Name!);
            }
            // ProbeContentLengthAsync catches its own exceptions, so WhenAll is not expected to
            // throw. This catch is a backstop.
            try { await Task.WhenAll(tasks); }
            catch { /* per-task results already inspected below */ }

            for (int i = 0; i < leaves.Count; i++)
            {
                if (!tasks[i].IsCompletedSuccessfully)
                {
                    Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: size probe for '{leaves[i].Name}' did not complete cleanly — keeping metadata size {leaves[i].Size}");
                    continue;
                }
                var probed = tasks[i].Result;
                if (probed < 0)
                {
                    Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: size probe for '{leaves[i].Name}' returned no Content-Length — keeping metadata size {leaves[i].Size}");
                    continue;
                }
                if (probed != leaves[i].Size)
                {
                    Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: size override for '{leaves[i].Name}': metadata={leaves[i].Size} probe={probed} (delta={probed - leaves[i].Size})");
                    leaves[i].Size = probed;
                }
                else
                {
                    Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: size probe for '{leaves[i].Name}' confirms metadata size {probed}");
                }
            }
        }

        private static async Task<long> ProbeContentLengthAsync(string url, string token, string displayName)
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var resp = await _sizeProbeClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                if (!resp.IsSuccessStatusCode)
                {
                    Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: size probe '{displayName}' returned status {(int)resp.StatusCode}");
                    return -1;
                }
                // A missing Content-Length, which is common with chunked responses, maps to -1
                // rather than 0, so a real 0-byte file can still be told apart.
                var cl = resp.Content.Headers.ContentLength.GetValueOrDefault(-1);
                if (cl < 0) Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: size probe '{displayName}' returned no Content-Length header");
                return cl;
            }
            catch (Exception ex)
            {
                Companion.Utils.Logger.Log.Info($"ClipboardBridgeFactory: size probe '{displayName}' failed: {ex.Message}");
                return -1;
            }
        }
    }
}
