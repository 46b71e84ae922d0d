using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace BetterAutoBackup.Services;

/// <summary>
/// SQLite-backed per-source file manifest. Operations touch only SQLite pages
/// instead of full-file rewrites.
/// </summary>
public class FileManifest : IDisposable
{
    private readonly SqliteConnection _db;
    private SqliteTransaction _transaction;
    private readonly SqliteCommand _upsertCmd;

    /// <summary>
    /// Deterministic, filesystem-safe manifest path derived from a long identity string.
    /// </summary>
    public static string PathFor(string manifestsDir, string identity)
    {
        byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
        // 128 bits of SHA-256 as 32 lowercase hex chars keeps names short and
        // case-insensitive-safe; collisions are caught by the identity check on open.
        string fileName = Convert.ToHexString(hashBytes).ToLowerInvariant()[..32] + ".db";
        return Path.Combine(manifestsDir, fileName);
    }

    /// <summary>
    /// Opens (or creates) the manifest for an identity.
    /// </summary>
    /// <param name="dbPath">Manifest database file path</param>
    /// <param name="identity">Stable string identifying the manifest (source + profile). Stored in the DB and verified on open to detect hash collisions.</param>
    public FileManifest(string dbPath, string identity)
    {
        // Pooling is off so Dispose really closes the file handle and the database can be copied
        // or deleted right away.
        _db = new SqliteConnection($"Data Source={dbPath};Pooling=False");
        _db.Open();

        // A failed setup or identity check still closes the file.
        try { Initialize(identity); }
        catch { _db.Dispose(); throw; }

        // The upsert is prepared once and reused by every RecordFile call; only parameter values
        // change.
        _upsertCmd = _db.CreateCommand();
        _upsertCmd.CommandText = @"    INSERT OR REPLACE INTO files (path, size, last_modified, last_backed_up)
    VALUES (@path, @size, @modified, @backed_up)";
        _upsertCmd.Parameters.Add("@path", SqliteType.Text);
        _upsertCmd.Parameters.Add("@size", SqliteType.Integer);
        _upsertCmd.Parameters.Add("@modified", SqliteType.Text);
        _upsertCmd.Parameters.Add("@backed_up", SqliteType.Text);
    }

    private void Initialize(string identity)
    {
        using (var cmd = _db.CreateCommand())
        {
            // WAL with synchronous=NORMAL trades durability of the last commits for speed;
            // cache_size is negative, so it is in KiB (about 8 MB), not pages.
            cmd.CommandText = @"    PRAGMA journal_mode=WAL;
    PRAGMA synchronous=NORMAL;
    PRAGMA cache_size=-8000;
    PRAGMA temp_store=MEMORY;
    CREATE TABLE IF NOT EXISTS files (
        path TEXT PRIMARY KEY,
        size INTEGER NOT NULL,
        last_modified TEXT NOT NULL,
        last_backed_up TEXT NOT NULL
    );
    CREATE TABLE IF NOT EXISTS meta (
        key TEXT PRIMARY KEY,
        value TEXT NOT NULL
    );";
            cmd.ExecuteNonQuery();
        }

        using (var cmd = _db.CreateCommand())
        {
            cmd.CommandText = "SELECT value FROM meta WHERE key = 'identity'";
            // ExecuteScalar yields null when no identity row exists, which marks a freshly created
            // file.
            string stored = cmd.ExecuteScalar() as string;

            if (stored == null)
            {
                // Fresh manifest: record the identity
                using var insert = _db.CreateCommand();
                insert.CommandText = "INSERT INTO meta (key, value) VALUES ('identity', @v)";
                insert.Parameters.AddWithValue("@v", identity);
                insert.ExecuteNonQuery();
            }
            else if (!string.Equals(stored, identity, StringComparison.Ordinal))
            {
                // Opening a file that belongs to another identity would mix change-detection data,
                // so this is fatal rather than overwritten.
                throw new InvalidOperationException(
                    $"Manifest identity mismatch (possible hash collision). Expected '{identity}', found '{stored}'.");
            }
        }
    }

    /// <summary>
    /// Loads the entire manifest into memory for fast change detection during scans.
    /// </summary>
    public Dictionary<string, (long Size, DateTime LastModified)> LoadAll()
    {
        // Lookups ignore case to match Windows paths, so two stored paths differing only in case
        // collapse to one entry, the later row winning.
        var result = new Dictionary<string, (long, DateTime)>(StringComparer.OrdinalIgnoreCase);
        using var cmd = _db.CreateCommand();
        cmd.CommandText = "SELECT path, size, last_modified FROM files";
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            string path = reader.GetString(0);
            long size = reader.GetInt64(1);
            // RoundtripKind keeps the Kind written by the "O" format, so a UTC timestamp compares
            // equal to the one recorded.
            DateTime modified = DateTime.Parse(
                reader.GetString(2),
                null,
                DateTimeStyles.RoundtripKind);
            result[path] = (size, modified);
        }
        return result;
    }

    /// <summary>
    /// Opens a transaction for a batch of upserts. Call EndBatch when done — this
    /// dramatically reduces write amplification for large scans.
    /// </summary>
    public void BeginBatch()
    {
        // Calling BeginBatch again without EndBatch replaces the field and leaves the earlier
        // transaction open.
        _transaction = _db.BeginTransaction();
        _upsertCmd.Transaction = _transaction;
    }

    public void EndBatch()
    {
        // Without an open batch these are no-ops, so EndBatch is safe to call unconditionally.
        _transaction?.Commit();
        _transaction?.Dispose();
        _transaction = null;
    }

    /// <summary>
    /// Records a file as backed up (upsert), using the prepared statement.
    /// </summary>
    public void RecordFile(string relativePath, long size, DateTime lastModified)
    {
        _upsertCmd.Parameters["@path"].Value = relativePath;
        _upsertCmd.Parameters["@size"].Value = size;
        // Stored as round-trip ISO 8601 text so LoadAll can parse it back exactly.
        _upsertCmd.Parameters["@modified"].Value = lastModified.ToString("O");
        _upsertCmd.Parameters["@backed_up"].Value = DateTime.Now.ToString("O");
        _upsertCmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes manifest entries for files that no longer exist in the current scan.
    /// </summary>
    public void PruneDeleted(HashSet<string> currentFiles)
    {
        // Reads and deletes share one transaction so the delete list matches the snapshot it was
        // built from and removal is all-or-nothing.
        using var tx = _db.BeginTransaction();

        List<string> toDelete;
        using (var selectCmd = _db.CreateCommand())
        {
            selectCmd.CommandText = "SELECT path FROM files";
            selectCmd.Transaction = tx;
            using var reader = selectCmd.ExecuteReader();
            // Deletes are collected first because modifying the table while the reader is still
            // open on it is avoided.
            toDelete = new List<string>();
            while (reader.Read())
            {
                string path = reader.GetString(0);
                // Membership follows the set's own comparer; an ordinal set here would prune
                // entries that differ only in case.
                if (!currentFiles.Contains(path))
                {
                    toDelete.Add(path);
                }
            }
        }

        if (toDelete.Count > 0)
        {
            using var deleteCmd = _db.CreateCommand();
            deleteCmd.CommandText = "DELETE FROM files WHERE path = @path";
            deleteCmd.Parameters.Add("@path", SqliteType.Text);
            deleteCmd.Transaction = tx;
            foreach (string path in toDelete)
            {
                deleteCmd.Parameters["@path"].Value = path;
                deleteCmd.ExecuteNonQuery();
            }
        }

        tx.Commit();
    }

    /// <summary>
    /// Disposes the connection and any pending transaction.
    /// Explicitly checkpoints the WAL so the manifest file is self-contained when copied for backup.
    /// </summary>
    public void Dispose()
    {
        // Disposing an uncommitted transaction rolls it back, so records from an unfinished batch
        // are discarded.
        _transaction?.Dispose();
        _upsertCmd.Dispose();

        // Fold WAL into the main file before closing so manifest backups don't need
        // a -wal/-shm sidecar. Best-effort: a checkpoint failure shouldn't stop Dispose.
        try
        {
            using var cmd = _db.CreateCommand();
            cmd.CommandText = "PRAGMA wal_checkpoint(TRUNCATE)";
            cmd.ExecuteNonQuery();
        }
        catch
        {
            // Ignore — connection may already be broken; closing will still release file handles.
        }

        _db.Dispose();
    }
}
