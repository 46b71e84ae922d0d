using System.Collections.Concurrent;
using BetterAutoBackup.Models;

namespace BetterAutoBackup.Services;

public class BackupEngine
{
    private readonly BackupConfig _config;
    private CancellationTokenSource? _cts;
    private readonly ManualResetEventSlim _pauseEvent = new(true);
    private bool _isPaused;

    // Prevents unbounded recursion / symlink loops when walking the source tree.
    private const int MaxRecursionDepth = 256;

    // Extra headroom required on a destination before copying starts.
    private const long FreeSpaceMarginBytes = 128L * 1024 * 1024;

    // Throttles progress events so the UI is not flooded on large backups.
    private long _lastProgressTicks;
    private const long ProgressIntervalTicks = TimeSpan.TicksPerMillisecond * 150;

    // Lets the scanning phase report that it is still alive.
    private int _scanLoggedAt;
    private const int ScanLogEvery = 25000;

    // How many individual copy lines go to the log. After this the log records a summary instead,
    // which keeps a large run from filling the log with one line per file.
    private const int VerboseCopyLogLimit = 50;
    private int _copyLogCount;

    // When this destination's copying began, for a live transfer rate.
    private DateTime _copyStartedUtc;

    // Recorded by each run and read afterwards.
    private readonly ConcurrentBag<UncopiedFile> _uncopied = new();

    // One scan of each source is reused by every destination. They all mirror the same source,
    // so there is no need to walk the tree again per destination.
    private readonly Dictionary<string, List<string>> _scanCache = new(StringComparer.OrdinalIgnoreCase);

    // Totals for the current run, so History can report what a run actually moved.
    private DateTime _runStartedUtc;
    private int _runCopiedFiles;
    private long _runCopiedBytes;
    private bool _shadowCopyUsed;
    private bool _wasCancelled;

    // Folders the scans could not read; their files are in no copy, so the run fails.
    private readonly HashSet<string> _unreadableFolders = new(StringComparer.OrdinalIgnoreCase);

    public event EventHandler<BackupLogEntry>? LogGenerated;
    public event EventHandler<BackupProgressEventArgs>? ProgressChanged;
    public event EventHandler<bool>? BackupCompleted;

    // Files this run could not copy. Empty after a clean run.
    public IReadOnlyList<UncopiedFile> UncopiedFiles => _uncopied.ToList();

    // How many of those were locked by a running program and allowed to be skipped.
    public int ToleratedSkipCount => _uncopied.Count(f => f.Tolerated);

    /// <summary>
    /// Set only when a run ends, including failed and cancelled runs. It is null until the first
    /// run finishes.
    /// </summary>
    public RunStatus? LastStatus { get; private set; }

    public bool IsRunning { get; private set; }
    public bool IsPaused => _isPaused;

    public BackupEngine(BackupConfig config)
    {
        _config = config;
    }

    public async Task RunBackupAsync()
    {
        // A second call during a run returns at once, without running the finally block or raising
        // BackupCompleted.
        if (IsRunning) return;

        IsRunning = true;
        _isPaused = false;
        _pauseEvent.Set();
        _cts = new CancellationTokenSource();
        _scanCache.Clear();
        _uncopied.Clear();
        _copyLogCount = 0;
        _copyStartedUtc = default;
        _runStartedUtc = DateTime.UtcNow;
        _runCopiedFiles = 0;
        _runCopiedBytes = 0;
        _shadowCopyUsed = false;
        _wasCancelled = false;
        _unreadableFolders.Clear();

        VolumeSnapshot? snapshot = null;
        var success = true;
        var failures = new List<string>();

        // Everything that can go wrong MUST still reach the finally block, otherwise the backup
        // is never marked complete and the next sync point never runs.
        try
        {
            // Each early return still goes through the finally block, so results and status are
            // written and BackupCompleted fires.
            if (_config.SourceDirectories.Count == 0)
            {
                Log(LogLevel.Error, "No source directories configured.");
                success = false;
                failures.Add("No source directories configured");
                return;
            }

            if (!_config.Destinations.Any(d => d.Enabled) && !_config.ExternalDriveDestination.Enabled)
            {
                Log(LogLevel.Error, "No backup destinations configured, there is nowhere to copy to. Open Settings and add one.");
                success = false;
                failures.Add("No backup destinations configured");
                return;
            }

            Log(LogLevel.Info, $"Backup started. {_config.SourceDirectories.Count} source(s) configured.");
            if (!string.IsNullOrWhiteSpace(_config.ActiveProfileName))
                Log(LogLevel.Info, $"Profile: {_config.ActiveProfileName}");

            // One shadow copy of the whole backup set, taken before anything is copied. Without it
            // a file the operating system holds open exclusively, which includes open documents in
            // most applications, cannot be copied at all, and would be quietly missing.
            snapshot = VolumeSnapshot.TryCreate(_config.SourceDirectories, out var snapshotNote);
            _shadowCopyUsed = snapshot != null;
            if (snapshot != null)
                Log(LogLevel.Success, $"Volume Shadow Copy active for: {string.Join(", ", snapshot.SnapshottedVolumes)}");
            else
                Log(LogLevel.Warning, $"Shadow copy unavailable ({snapshotNote}), copying files live. " +
                    "Most open files still copy, but one a program holds exclusively will be missed, and a database written " +
                    "during the backup may be inconsistent; run elevated for a true snapshot.");

            // Each source goes to every enabled destination, then to the external drive, before
            // the next source starts.
            foreach (var sourceDir in _config.SourceDirectories)
            {
                _cts.Token.ThrowIfCancellationRequested();

                if (!Directory.Exists(sourceDir))
                {
                    Log(LogLevel.Error, $"Source directory not found: {sourceDir}");
                    failures.Add($"Source not accessible: {sourceDir}");
                    success = false;
                    continue;
                }

                Log(LogLevel.Info, $"=== Source: {sourceDir} ===");

                for (int i = 0; i < _config.Destinations.Count; i++)
                {
                    var dest = _config.Destinations[i];

                    if (!dest.Enabled)
                        continue;

                    _cts.Token.ThrowIfCancellationRequested();

                    Log(LogLevel.Info, $"--- Destination {i + 1}: {dest.Path} ({(dest.FullBackup ? "Full" : "BTR + RxImages")}) ---");

                    var ok = await BackupToDestination(sourceDir, dest, snapshot, _cts.Token);
                    if (!ok)
                    {
                        success = false;
                        failures.Add($"Destination {i + 1} failed: {dest.Path}");
                    }
                }

                // External drive backup
                if (_config.ExternalDriveDestination.Enabled)
                {
                    _cts.Token.ThrowIfCancellationRequested();

                    Log(LogLevel.Info, $"--- External Drive: {_config.ExternalDriveDestination.Path} ---");
                    var ok = await BackupToExternalDrive(sourceDir, snapshot, _cts.Token);
                    if (!ok)
                    {
                        success = false;
                        failures.Add($"External drive failed: {_config.ExternalDriveDestination.Path}");
                    }
                }
            }

            if (_unreadableFolders.Count > 0)
            {
                success = false;
                failures.AddRange(_unreadableFolders.Select(f => $"Folder not readable: {f}"));
            }

            _cts.Token.ThrowIfCancellationRequested();

            // Runs when the loop finished without being cancelled or throwing, even if some
            // destinations failed. success tells the actions which case it was.
            RunPostBackupActions(success);
            Log(success ? LogLevel.Success : LogLevel.Warning,
                success ? "Backup completed successfully!" : "Backup completed with errors.");
        }
        catch (OperationCanceledException)
        {
            Log(LogLevel.Warning, "Backup was cancelled.");
            success = false;
            _wasCancelled = true;
            failures.Add("Backup cancelled by user");
        }
        catch (Exception ex)
        {
            Log(LogLevel.Error, $"Backup failed: {ex.Message}");
            success = false;
            failures.Add($"Unexpected error: {ex.Message}");
        }
        finally
        {
            // Releasing the snapshot lets Windows delete it, which reclaims its clusters.
            try { snapshot?.Dispose(); } catch { }

            // Results and LastStatus are written before IsRunning clears and BackupCompleted
            // fires, so handlers see this run's status.
            WriteBackupResultsLog(success, failures);
            IsRunning = false;
            _cts?.Dispose();
            _cts = null;
            BackupCompleted?.Invoke(this, success);
        }
    }

    public void Pause()
    {
        // Pause takes effect between files. Copies already in progress run to the end.
        if (!IsRunning) return;
        _isPaused = true;
        _pauseEvent.Reset();
        Log(LogLevel.Info, "Backup paused.");
    }

    public void Resume()
    {
        if (!IsRunning) return;
        _isPaused = false;
        _pauseEvent.Set();
        Log(LogLevel.Info, "Backup resumed.");
    }

    public void Cancel()
    {
        // Wake any task that is blocked on _pauseEvent.Wait() so cancellation can be observed.
        _pauseEvent.Set();
        // Does nothing when no run is active, because _cts is only set during a run.
        _cts?.Cancel();
    }

    private async Task<bool> BackupToDestination(string sourceDir, BackupDestination dest, VolumeSnapshot? snapshot, CancellationToken ct)
    {
        try
        {
            // A destination inside the source would be walked up to its own free-space floor.
            if (IsPathInside(dest.Path, sourceDir))
            {
                Log(LogLevel.Error, $"Destination {dest.Path} is inside source {sourceDir}, skipped to prevent a runaway copy.");
                return false;
            }

            // The folder name alone is used. Two sources with the same last folder name, in
            // different places, mirror into the same subfolder.
            var sourceName = new DirectoryInfo(sourceDir).Name;
            // Each source mirrors into its own subfolder, so two sources can both hold
            // Documents\report.txt without one copy overwriting the other.
            var destFolder = Path.Combine(dest.Path, sourceName);
            try
            {
                Directory.CreateDirectory(destFolder);
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"Cannot access destination {dest.Path}: {ex.Message}");
                return false;
            }

            // Scanning is kept separate from copying so the log can say where the time goes, and so
            // a scan that is still alive can be told apart from one that has stopped.
            var filesToBackup = GetFilesToBackupCached(sourceDir, dest.FullBackup, ct);

            // A full backup of an empty source is allowed. It falls through and reports the
            // destination as up to date.
            if (filesToBackup.Count == 0 && !dest.FullBackup)
            {
                Log(LogLevel.Error, $"\"Selected files only\" matched no files under {sourceDir}. " +
                    "Check the selection rules in Settings, or set this destination to back up everything.");
                return false;
            }

            // Manifest is scoped per destination folder (one per source on each destination), so
            // cache invalidation works correctly per target (e.g., when user changes which dest is external).
            var destKey = $"{Path.GetFullPath(destFolder).TrimEnd('\\')}|{dest.FullBackup}|{dest.IsExternalDrive}";
            var manifestPath = FileManifest.PathFor(AppPaths.ManifestsDir, destKey);
            using var manifest = new FileManifest(manifestPath, destKey);
            var prev = manifest.LoadAll();

            var toCopy = new List<(string sourcePath, string snapshotPath, string relativePath, string destPath, FileInfo fileInfo)>();
            var livePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int skipped = 0;
            long bytesToCopy = 0;

            int scanned = 0, totalFiles = filesToBackup.Count;

            foreach (var sourcePath in filesToBackup)
            {
                // Pre-increment, so the first line is logged at 25,000 files, not at the first
                // one.
                if (++scanned % ScanLogEvery == 0)
                {
                    ct.ThrowIfCancellationRequested();
                    Log(LogLevel.Info, $"Checking for changes… {scanned:N0}/{totalFiles:N0}");
                }
                var relativePath = Path.GetRelativePath(sourceDir, sourcePath);
                livePaths.Add(relativePath);

                FileInfo fi;
                // Reading Length makes a file that vanished or cannot be read throw here. Such a
                // file is dropped silently: it is neither copied nor counted as an error.
                try { fi = new FileInfo(sourcePath); _ = fi.Length; }
                catch { continue; }

                // Skip only if the manifest confirms we backed this exact size+time already.
                // Otherwise capture +copy (covers fresh runs and manifest-wipes after exe updates).
                if (!Glob.MatchesNameOrPath(_config.AlwaysCopyPatterns, Path.GetFileName(sourcePath), relativePath) &&
                    prev.TryGetValue(relativePath, out var rec) &&
                    fi.Length == rec.Size && fi.LastWriteTime == rec.LastModified)
                {
                    skipped++;
                    continue;
                }

                var destPath = Path.Combine(destFolder, relativePath);

                // Read from the frozen copy if one was taken, so the file cannot change, or lock,
                // between now and when it is copied. Manifest bookkeeping still uses the live path.
                var snapshotPath = snapshot?.MapPath(sourcePath) ?? sourcePath;
                // The snapshot only covers volumes it was taken for. A path that maps to nothing
                // in it is read live.
                if (snapshotPath != sourcePath && !File.Exists(snapshotPath))
                    snapshotPath = sourcePath;   // locked at snapshot time: fall back to the live file

                toCopy.Add((sourcePath, snapshotPath, relativePath, destPath, fi));
                bytesToCopy += fi.Length;
            }

            // livePaths is filled before the FileInfo check, so a file that cannot be read this
            // time keeps its old record. Only files gone from the source lose theirs.
            manifest.PruneDeleted(livePaths);

            Log(LogLevel.Info, $"Scanned {totalFiles} files: {toCopy.Count} to copy, {skipped} unchanged.");

            if (toCopy.Count == 0)
            {
                ct.ThrowIfCancellationRequested();
                // Forced so the UI shows the finished state even if the throttle would drop this
                // event.
                ReportProgress(totalFiles, totalFiles, 0, skipped, 0, "", dest.Path, force: true);
                Log(LogLevel.Success, "Destination is up to date, nothing to copy.");
                return true;
            }

            if (!HasEnoughFreeSpace(destFolder, bytesToCopy, out var spaceNote))
            {
                Log(LogLevel.Error, $"Not enough free space on destination {dest.Path}: " +
                    $"need ~{bytesToCopy / 1048576} MB, {spaceNote}. Aborting this destination.");
                return false;
            }

            int copied = 0, errors = 0, processed = 0, tolerated = 0;
            long copiedBytes = 0;

            // ConcurrentQueue avoids the per-file lock contention on the manifest.
            var pendingRecords = new ConcurrentQueue<(string Path, long Size, DateTime Time)>();

            var copier = new FileCopier();
            // Only used to add the "run as administrator" hint when a lock is the reason for
            // failure.
            var copyingLive = snapshot == null;
            _copyStartedUtc = DateTime.UtcNow;

            var semaphore = new SemaphoreSlim(_config.MaxParallelCopies);
            var tasks = new List<Task>();

            foreach (var item in toCopy)
            {
                if (ct.IsCancellationRequested) break;
                // A cancel during either wait stops the loop the same way, so the copies already
                // queued are still awaited below and their records kept.
                try
                {
                    // Checked here and again inside the task: the loop stops handing out new files
                    // while paused, and a queued task waits before it starts copying. A copy
                    // already in progress still finishes.
                    _pauseEvent.Wait(ct);
                    // A slot is taken before the task is queued, so at most MaxParallelCopies
                    // copies run at once and the loop cannot queue the whole list ahead of them.
                    // MaxParallelCopies must be at least 1; with 0 no slot is ever free.
                    await semaphore.WaitAsync(ct);
                }
                catch (OperationCanceledException) { break; }

                // CancellationToken.None makes the task always start, so its finally always
                // releases the semaphore slot taken above. Cancellation is seen inside the lambda
                // instead.
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        _pauseEvent.Wait(ct);

                        var destFileDir = Path.GetDirectoryName(item.destPath)!;
                        Directory.CreateDirectory(destFileDir);

                        var result = copier.Copy(item.snapshotPath, item.destPath);
                        if (result.Ok)
                        {
                            Interlocked.Increment(ref copied);
                            Interlocked.Add(ref copiedBytes, result.Bytes);
                            Interlocked.Increment(ref _runCopiedFiles);
                            Interlocked.Add(ref _runCopiedBytes, result.Bytes);
                            pendingRecords.Enqueue((item.relativePath, result.Bytes, result.LastModified));
                            LogCopy(item.relativePath, result);
                        }
                        else
                        {
                            // Only a LOCK is ever tolerated, and only when the file matches one of
                            // the skip-if-locked patterns. A file that cannot be read for any reason
                            // other than another process holding it open is a genuine failure, so
                            // "success with 0 errors" means every file copied.
                            var tolerate = result.Outcome == CopyOutcome.Locked &&
                                           Glob.MatchesNameOrPath(_config.SkipIfLockedPatterns,
                                               Path.GetFileName(item.relativePath), item.relativePath);

                            _uncopied.Add(new UncopiedFile(
                                item.relativePath, dest.Path,
                                result.Error ?? "unknown", tolerate));

                            if (tolerate)
                            {
                                Interlocked.Increment(ref tolerated);
                                Log(LogLevel.Skipped, $"Skipped (locked, allowed): {item.relativePath}");
                            }
                            else
                            {
                                Interlocked.Increment(ref errors);
                                var hint = result.Outcome == CopyOutcome.Locked && copyingLive
                                    ? ", run the backup as administrator so open files can be shadow-copied"
                                    : "";
                                Log(LogLevel.Error, $"Failed: {item.relativePath}, {result.Error}{hint}");
                            }
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Normal on cancel or pause-wake; not a real error.
                    }
                    catch (Exception ex)
                    {
                        Interlocked.Increment(ref errors);
                        _uncopied.Add(new UncopiedFile(item.relativePath, dest.Path, ex.Message, false));
                        Log(LogLevel.Error, $"Failed: {item.relativePath}, {ex.Message}");
                    }
                    finally
                    {
                        // Progress counts files skipped during scanning as already processed. With
                        // 1,000 files, 900 unchanged and 40 copies finished, this reports 940 of
                        // 1,000.
                        var p = Interlocked.Increment(ref processed);
                        // copied and errors are read without Interlocked, so a progress event may
                        // show counts that are a step behind. The forced report after WhenAll
                        // carries the final figures.
                        ReportProgress(totalFiles, skipped + p, copied, skipped, errors, item.relativePath, dest.Path,
                            bytesTotal: bytesToCopy, bytesCopied: Interlocked.Read(ref copiedBytes));
                        semaphore.Release();
                    }
                }, CancellationToken.None));
            }

            await Task.WhenAll(tasks);

            // Most of these are files a program had open, and a shared-read copy got them.
            if (copier.RecoveredCount > 0)
                Log(LogLevel.Info, $"{copier.RecoveredCount:N0} file(s) were in use and needed a " +
                    $"retry or a shared-read copy.");

            if (copier.RetryBudgetExhausted)
                Log(LogLevel.Warning, "Spent this run's retry allowance on locked files; later locks " +
                    "were not retried. Check the list of files that could not be copied.");

            if (tolerated > 0)
                Log(LogLevel.Warning, $"{tolerated:N0} locked file(s) were skipped under the " +
                    "\"skip if locked\" patterns.");

            // The manifest is written only after every copy has finished, and it holds only files
            // that copied. A failed, locked or cancelled file has no new record, so the next run
            // tries it again.
            manifest.BeginBatch();
            while (pendingRecords.TryDequeue(out var rec))
                manifest.RecordFile(rec.Path, rec.Size, rec.Time);
            manifest.EndBatch();

            ReportProgress(totalFiles, totalFiles, copied, skipped, errors, "", dest.Path, force: true);
            Log(LogLevel.Info, $"Destination complete: {copied} copied, {skipped} unchanged, {errors} errors");

            // Cancellation can land in the window between the last file finishing and WhenAll
            // returning, or stop the loop above. Without this, a cancelled run could still report
            // overall success.
            if (ct.IsCancellationRequested)
                throw new OperationCanceledException(ct);

            // Tolerated skips do not count as errors, so a destination that skipped only allowed
            // locked files still succeeds.
            return errors == 0;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so RunBackupAsync stops the remaining destinations and marks the run
            // cancelled.
            throw;   // honour cancellation even if the Task.Run lambda above swallowed it
        }
        catch (Exception ex)
        {
            // Any other error fails only this destination, and the run continues with the next
            // one.
            Log(LogLevel.Error, $"Failed backing up to {dest.Path}: {ex.Message}");
            return false;
        }
    }

    private async Task<bool> BackupToExternalDrive(string sourceDir, VolumeSnapshot? snapshot, CancellationToken ct)
    {
        var destPath = _config.ExternalDriveDestination.Path;
        // For example "MONDAY". Each weekday folder has its own path and so its own manifest, and
        // each one catches up separately.
        var dayName = DateTime.Now.DayOfWeek.ToString().ToUpperInvariant();
        var dayPath = Path.Combine(destPath, dayName);
        var sourceName = new DirectoryInfo(sourceDir).Name;
        var externalDest = Path.Combine(dayPath, sourceName);

        Log(LogLevel.Info, $"External drive path: {externalDest}");

        // Path is the weekday folder. BackupToDestination adds the source name, so externalDest
        // above is only for the log.
        var extDest = new BackupDestination
        {
            Path = dayPath,
            FullBackup = _config.ExternalDriveDestination.FullBackup,
            IsExternalDrive = true
        };

        // BackupToDestination appends the source name, so the copy lands at
        // {day}\{source name}\...
        return await BackupToDestination(sourceDir, extDest, snapshot, ct);
    }

    // Scans one source once and reuses the result for every destination.
    private List<string> GetFilesToBackupCached(string sourceDir, bool fullBackup, CancellationToken ct)
    {
        // Example key: "full|C:\Data". A full scan and a selected-files scan of the same source
        // are cached separately, because they produce different lists.
        var key = (fullBackup ? "full|" : "sel|") + Path.GetFullPath(sourceDir).TrimEnd('\\');
        if (_scanCache.TryGetValue(key, out var cached))
        {
            Log(LogLevel.Info, $"Reusing the scan of {sourceDir} ({cached.Count:N0} files).");
            return cached;
        }

        var fresh = GetFilesToBackup(sourceDir, fullBackup, ct);
        _scanCache[key] = fresh;
        return fresh;
    }

    private List<string> GetFilesToBackup(string sourceDir, bool fullBackup, CancellationToken ct)
    {
        var files = new List<string>();
        var exclusions = _config.ExcludedDirectories
            .Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(e => e.Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        _scanLoggedAt = 0;
        var selection = _config.Selection;

        Log(LogLevel.Info, fullBackup
            ? $"Scanning {sourceDir} (everything)…"
            : $"Scanning {sourceDir} (selected files only)…");
        ReportProgress(0, 0, 0, 0, 0, sourceDir, "", force: true, phase: BackupPhase.Scanning);

        if (fullBackup)
        {
            EnumerateFilesRecursive(new DirectoryInfo(sourceDir), exclusions, files, 0, ct);
        }
        else
        {
            // Top-level file patterns only.
            foreach (var pattern in selection.TopLevelPatterns.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                // The pattern uses Directory.GetFiles wildcard rules, and only files directly in
                // the source root match.
                try { files.AddRange(Directory.GetFiles(sourceDir, pattern.Trim(), SearchOption.TopDirectoryOnly)); }
                catch (Exception ex)
                {
                    Log(LogLevel.Error, $"Could not enumerate {pattern} in {sourceDir}: {ex.Message}");
                    throw;   // a failed enumeration must not look like "no files matched"
                }
            }

            // Whole folders (recursive).
            foreach (var folder in selection.Folders.Where(f => !string.IsNullOrWhiteSpace(f)))
            {
                var folderTrim = folder.Trim();
                // The exclusion check below would drop this folder silently; say why instead.
                if (exclusions.Contains(folderTrim))
                {
                    Log(LogLevel.Warning,
                        $"\"{folderTrim}\" is both selected and excluded, the exclusion wins; it will not be backed up.");
                    continue;
                }
                var folderPath = Path.Combine(sourceDir, folderTrim);
                if (Directory.Exists(folderPath))
                    EnumerateFilesRecursive(new DirectoryInfo(folderPath), exclusions, files, 0, ct);
                else
                    Log(LogLevel.Warning, $"Selected folder not found, skipping: {folderPath}");
            }

            // Recursive name rules ("*.xlsx anywhere") need a full walk, but the walk stops at
            // the excluded folders so it stays bounded.
            if (selection.RecursivePatterns.Count > 0)
            {
                var everything = new List<string>();
                EnumerateFilesRecursive(new DirectoryInfo(sourceDir), exclusions, everything, 0, ct);
                // Recursive patterns are tested against the file name only, never the relative
                // path.
                files.AddRange(everything.Where(f => Glob.MatchesAny(selection.RecursivePatterns, Path.GetFileName(f))));
            }

            // Overlapping rules can add a file twice. Rebuilding from the HashSet removes the
            // duplicates but does not keep the original order.
            if (files.Count > 1)
            {
                var unique = new HashSet<string>(files, StringComparer.OrdinalIgnoreCase);
                if (unique.Count != files.Count) { files.Clear(); files.AddRange(unique); }
            }
        }

        Log(LogLevel.Info, $"Found {files.Count:N0} files. Checking which need copying…");
        ReportProgress(files.Count, 0, 0, 0, 0, "", "", force: true, phase: BackupPhase.Comparing);
        return files;
    }

    private void EnumerateFilesRecursive(DirectoryInfo dir, HashSet<string> exclusions, List<string> results, int depth, CancellationToken ct)
    {
        // depth starts at 0 at the walk's root, so up to 257 levels are read before this stops.
        if (depth > MaxRecursionDepth)
        {
            Log(LogLevel.Warning, $"Max folder depth ({MaxRecursionDepth}) reached; not descending further into: {dir.FullName}");
            return;
        }

        try
        {
            foreach (var file in dir.EnumerateFiles())
            {
                results.Add(file.FullName);
                // Speak up as the tree is walked, but check for cancel only here so a stop
                // mid-scan is honoured without evaluating ct on every one of 100k+ files.
                if (results.Count - _scanLoggedAt >= ScanLogEvery)
                {
                    _scanLoggedAt = results.Count;
                    ct.ThrowIfCancellationRequested();
                    Log(LogLevel.Info, $"Scanning… {results.Count:N0} files so far");
                }
            }

            foreach (var subDir in dir.EnumerateDirectories())
            {
                // Matched by folder name alone, at any depth. An exclusion of "bin" drops every
                // folder called bin under the source.
                if (exclusions.Contains(subDir.Name))
                    continue;

                // Never walk through a junction or symlink. One junction pointing back at an
                // ancestor, a common profile is full of them, turns this recursion unbounded.
                try
                {
                    if ((subDir.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        Log(LogLevel.Info, $"Skipping reparse point (junction/symlink): {subDir.FullName}");
                        continue;
                    }
                }
                catch { continue; }

                EnumerateFilesRecursive(subDir, exclusions, results, depth + 1, ct);
            }
        }
        catch (UnauthorizedAccessException ex)
        {
            Log(LogLevel.Error, $"Cannot read folder {dir.FullName}, its files are not backed up: {ex.Message}");
            _unreadableFolders.Add(dir.FullName);
        }
        catch (DirectoryNotFoundException) { }
    }

    // Post-backup actions

    /// <summary>
    /// Runs the configured post-backup actions: write an INI key and/or launch
    /// an external program. Best-effort -- a failure is logged, never fatal to the backup itself.
    /// </summary>
    private void RunPostBackupActions(bool success)
    {
        foreach (var action in _config.PostBackupActions)
        {
            if (!action.Enabled) continue;
            // An action whose trigger is neither OnSuccess nor OnFailure runs on every finished
            // run.
            if (action.Trigger == ActionTrigger.OnSuccess && !success) continue;
            if (action.Trigger == ActionTrigger.OnFailure && success) continue;

            try
            {
                // The first source directory stands in for {SourceDir}; there is rarely more
                // than one source configured.
                var sourceDir = _config.SourceDirectories.FirstOrDefault() ?? string.Empty;

                switch (action.ActionType)
                {
                    case PostBackupActionType.WriteIni:
                        var file = PostBackupAction.ResolveVariables(action.FilePath, sourceDir, success);
                        var section = PostBackupAction.ResolveVariables(action.Section, sourceDir, success);
                        var key = PostBackupAction.ResolveVariables(action.Key, sourceDir, success);
                        var value = PostBackupAction.ResolveVariables(action.Value, sourceDir, success);
                        IniHelper.WriteValue(file, section, key, value);
                        Log(LogLevel.Info, $"[{action.Name}] Wrote {section}/{key}={value} to {file}");
                        break;

                    case PostBackupActionType.RunProgram:
                        RunProgramAction(action, sourceDir, success);
                        break;
                }
            }
            catch (Exception ex)
            {
                Log(LogLevel.Error, $"[{action.Name}] Failed: {ex.Message}");
            }
        }
    }

    // Launches a configured program, waits briefly for it, and reports a non-zero exit code.
    // Kept bounded (30s) so a misbehaving launcher cannot hang the backup thread indefinitely.
    private void RunProgramAction(PostBackupAction action, string sourceDir, bool success)
    {
        var program = PostBackupAction.ResolveVariables(action.Program, sourceDir, success);
        if (string.IsNullOrWhiteSpace(program))
        {
            Log(LogLevel.Warning, $"[{action.Name}] No program specified, skipped.");
            return;
        }
        var args = PostBackupAction.ResolveVariables(action.Arguments, sourceDir, success);

        var psi = new System.Diagnostics.ProcessStartInfo
        {
            FileName = program,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // Arguments are passed as one string. Any quoting must already be in the configured text.
        if (!string.IsNullOrWhiteSpace(args))
            psi.Arguments = args;

        using var proc = System.Diagnostics.Process.Start(psi);
        // Start can return null without throwing, so this check is needed as well as the catch in
        // the caller.
        if (proc == null)
        {
            Log(LogLevel.Warning, $"[{action.Name}] Could not start '{program}'.");
            return;
        }

        // Bounded wait: never let a stuck launcher block the backup thread forever.
        if (!proc.WaitForExit(30000))
        {
            // A kill that fails, for example because the program has just exited, is ignored. The
            // timeout is logged either way.
            try { proc.Kill(true); } catch { }
            Log(LogLevel.Warning, $"[{action.Name}] '{program}' timed out after 30s and was terminated.");
            return;
        }

        var level = proc.ExitCode == 0 ? LogLevel.Info : LogLevel.Warning;
        Log(level, $"[{action.Name}] '{program}' exited with code {proc.ExitCode}");
    }

    // True when candidate is the same directory as parent or somewhere beneath it.
    private static bool IsPathInside(string candidate, string parent)
    {
        if (string.IsNullOrWhiteSpace(candidate) || string.IsNullOrWhiteSpace(parent)) return false;
        try
        {
            // Trailing separators are trimmed, and the prefix test adds one back. That way C:\Data
            // matches C:\Data\Sub but not C:\Database.
            var c = Path.GetFullPath(candidate).TrimEnd('\\', '/');
            var p = Path.GetFullPath(parent).TrimEnd('\\', '/');
            // Equal paths count as inside, so a destination that is the source itself is refused
            // too.
            return string.Equals(c, p, StringComparison.OrdinalIgnoreCase)
                || c.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // True when the destination volume has the room needed before copying starts. Network
    // and UNC destinations return true because free space cannot be queried over them.
    private static bool HasEnoughFreeSpace(string destRoot, long bytesNeeded, out string info)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(destRoot));
            // A UNC path has a root like \\server\share, which DriveInfo cannot query.
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\"))
            {
                info = "free space not checkable (network destination)";
                return true;
            }
            var free = new DriveInfo(root).AvailableFreeSpace;
            info = $"{free / 1048576} MB free";
            // The margin is on top of the copy size. Copying 1,000 MB needs at least 1,128 MB
            // free.
            return free >= bytesNeeded + FreeSpaceMarginBytes;
        }
        catch
        {
            info = "free space unknown";
            return true; // do not block a backup on an unreadable free-space figure
        }
    }

    // Logging and progress

    private void Log(LogLevel level, string message)
    {
        RunLog.Write(level, message);
        LogGenerated?.Invoke(this, new BackupLogEntry { Level = level, Message = message });
    }

    // Logs one copied file, but does not let a large backup drown the log. The first few are shown
    // so a run visibly makes progress, the rest are left to the progress bar.
    private void LogCopy(string relativePath, CopyResult result)
    {
        // Copies that needed a retry or shared read are always logged, whatever the verbose limit.
        if (result.Strategy != CopyStrategy.Direct)
        {
            Log(LogLevel.Warning, result.Strategy == CopyStrategy.Retried
                ? $"Copied after retrying (file was in use): {relativePath}"
                : $"Copied while another process had it open: {relativePath}");
            return;
        }

        // The counter is reset only at run start. The 50-line allowance is shared by all
        // destinations in one run, not given to each.
        var n = Interlocked.Increment(ref _copyLogCount);
        if (n <= VerboseCopyLogLimit)
        {
            Log(LogLevel.Success, $"Copied: {relativePath}");
        }
        else if (n == VerboseCopyLogLimit + 1)
        {
            Log(LogLevel.Info, "Further copies are summarised in the progress bar rather than logged one by one.");
        }
    }

    private void ReportProgress(int total, int processed, int copied, int skipped, int errors, string currentFile, string dest,
        bool force = false, BackupPhase phase = BackupPhase.Copying, long bytesTotal = 0, long bytesCopied = 0)
    {
        // Throttle UI updates; always emit the first and last events for accurate final state.
        var now = DateTime.UtcNow.Ticks;
        // The read and the later exchange are separate steps, so two threads can both pass the
        // throttle in the same interval. The only result is an extra event.
        var last = Interlocked.Read(ref _lastProgressTicks);
        if (!force && (now - last) < ProgressIntervalTicks)
            return;
        Interlocked.Exchange(ref _lastProgressTicks, now);

        ProgressChanged?.Invoke(this, new BackupProgressEventArgs
        {
            Phase = phase,
            TotalFiles = total,
            ProcessedFiles = processed,
            CopiedFiles = copied,
            SkippedFiles = skipped,
            ErrorFiles = errors,
            TotalBytes = bytesTotal,
            CopiedBytes = bytesCopied,
            Elapsed = _copyStartedUtc == default ? TimeSpan.Zero : DateTime.UtcNow - _copyStartedUtc,
            CurrentFile = currentFile,
            CurrentDestination = dest
        });
    }

    private void WriteBackupResultsLog(bool success, List<string> pathFailures)
    {
        var uncopied = _uncopied.ToList();

        // Parts of this run's record that could not be written.
        var recordingIssues = new List<RecordingIssue>();
        // A failure of the detailed run log is reported here so the results file and status can
        // mention it.
        var runLogError = RunLog.LastError;
        if (runLogError != null)
            recordingIssues.Add(new RecordingIssue("the detailed run log", runLogError));

        var logPath = WriteResultsFile(success, pathFailures, uncopied, recordingIssues);

        // Recorded whether or not the results file was written, so History can state the real outcome.
        var status = new RunStatus
        {
            CompletedAt = DateTime.Now,
            Success = success,
            Cancelled = _wasCancelled,
            ProfileName = _config.ActiveProfileName,
            CopiedFiles = _runCopiedFiles,
            CopiedBytes = _runCopiedBytes,
            FailedFiles = uncopied.Count(f => !f.Tolerated),
            SkippedLockedFiles = uncopied.Count(f => f.Tolerated),
            DurationSeconds = (DateTime.UtcNow - _runStartedUtc).TotalSeconds,
            ShadowCopyUsed = _shadowCopyUsed,
            Failures = pathFailures.Take(20).ToList(),
            RecordingIssue = Summarise(recordingIssues),
            RecordingDetail = Detail(recordingIssues),
        };
        // Save returns an error message, or null when it succeeds.
        var statusIssue = status.Save();
        if (statusIssue != null)
        {
            // The status is written last, so its own failure is kept in memory and logged.
            recordingIssues.Add(new RecordingIssue("the last-run status", statusIssue));
            status.RecordingIssue = Summarise(recordingIssues);
            status.RecordingDetail = Detail(recordingIssues);
        }
        LastStatus = status;

        if (recordingIssues.Count > 0)
            Log(LogLevel.Warning,
                $"The backup itself is unaffected, but this run could not be fully recorded: {status.RecordingDetail} " +
                $"Check the permissions on {AppPaths.DataDir}.");

        // Printing is attempted only when the results file was actually written this run.
        if (logPath != null && _config.PrintResultAfterBackup)
        {
            PrintResultsLog(logPath);
        }
    }

    // One line for the banner, the detail for the log. Keeping both stops the app claiming
    // a run was recorded when part of the record could not be written.
    private static string Summarise(List<RecordingIssue> issues) =>
        string.Join(", ", issues.Select(i => i.What));

    private static string Detail(List<RecordingIssue> issues) =>
        string.Join(" ", issues.Select(i => $"Could not write {i.What}: {i.Why}"));

    private string? WriteResultsFile(bool success, List<string> pathFailures, List<UncopiedFile> uncopied,
        List<RecordingIssue> recordingIssues)
    {
        var logPath = AppPaths.ResultsLogPath;
        try
        {
            var lines = new List<string>
            {
                $"Backup Date: {DateTime.Now:MM/dd/yyyy hh:mm:ss tt}",
                $"Result: {(success ? "SUCCESS" : "FAILED")}",
            };

            if (!string.IsNullOrWhiteSpace(_config.ActiveProfileName))
                lines.Add("Profile: " + _config.ActiveProfileName);

            if (pathFailures.Count > 0)
            {
                lines.Add("Failures:");
                foreach (var f in pathFailures)
                    lines.Add($"  - {f}");
            }

            if (uncopied.Count > 0)
            {
                lines.Add($"Files not copied ({uncopied.Count}):");
                // Failures first, then the tolerated ones beneath them, so a fault does not
                // hide among many skipped lines.
                foreach (var f in uncopied
                             .OrderByDescending(f => !f.Tolerated)
                             .ThenBy(f => f.RelativePath)
                             .Take(500))
                    lines.Add($"  - [{(f.Tolerated ? "skipped" : "FAILED")}] {f.RelativePath} -> {f.Destination}: {f.Reason}");
                // Only 500 entries are written. With 620 uncopied files, the last line reports 120
                // more.
                if (uncopied.Count > 500)
                    lines.Add($"  ... and {uncopied.Count - 500} more (see the dated log in {AppPaths.LogsDir})");
            }

            if (recordingIssues.Count > 0)
                lines.Add("Recording problem: " + Detail(recordingIssues));

            // Overwritten every run, so it always describes the latest run only.
            File.WriteAllText(logPath, string.Join(Environment.NewLine, lines) + Environment.NewLine);
            Log(LogLevel.Info, $"Results written to {logPath}");
            return logPath;
        }
        catch (Exception ex)
        {
            // The file name is recorded as what could not be written, and null tells the caller
            // not to print it.
            recordingIssues.Add(new RecordingIssue(Path.GetFileName(logPath), ex.Message));
            return null;
        }
    }

    private void PrintResultsLog(string logPath)
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = logPath,
                Verb = "print",
                UseShellExecute = true
            };
            // The "print" verb uses the shell association for the file type. Without one, Start
            // throws and the catch logs it.
            System.Diagnostics.Process.Start(psi)?.Dispose();
            Log(LogLevel.Info, "Backup result sent to printer.");
        }
        catch (Exception ex)
        {
            Log(LogLevel.Warning, $"Could not print result: {ex.Message}");
        }
    }

    // What went wrong while recording a run.
    private readonly record struct RecordingIssue(string What, string Why);
}
