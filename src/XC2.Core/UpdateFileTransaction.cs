/*
 * Replaces a set of files as one unit per project root, guarded by a named system mutex that is
 * held from construction until Dispose. Callers queue writes with Copy or WriteHints, and nothing
 * touches the disk until Commit. Commit records a JSON journal in a "staging" phase and writes
 * each file to a sibling path. It then switches to "applying", moves any original to a backup and
 * the staged file into place, and finally marks the journal "committed". Recover reads whatever
 * journal exists and, by its phase, restores backups or discards them, then removes leftovers and
 * the journal. The constructor runs Recover before any new work.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace XC2.Core;

/// <summary>
/// Transactional replacement of loose files. On the same volume, sibling
/// files are staged before touching originals, then replaced
/// without copy fallback. A journal rolls back interrupted replacements.
/// </summary>
internal sealed class UpdateFileTransaction : IDisposable
{
    /// <summary>
    /// Id is part of every sibling file name, so leftovers from different runs never collide.
    /// NewDirectories lists folders that Commit had to create.
    /// </summary>
    private sealed record Journal(
        string Id,
        string Phase,
        Replacement[] Files,
        string[]? NewDirectories = null);

    /// <summary>
    /// HadOriginal is taken when the file is queued. Launcher switches the backup to a fixed ".old"
    /// name that recovery keeps after a commit.
    /// </summary>
    private sealed record Replacement(string Destination, bool HadOriginal, bool Launcher);

    private readonly string journalPath;
    private readonly Mutex mutex;
    /// <summary>
    /// Each stage action writes the new content to whatever path it is given, which is always the
    /// staging sibling.
    /// </summary>
    private readonly List<(Replacement Item, Action<string> Stage)> pending = [];

    public UpdateFileTransaction(string projectRoot)
    {
        // Trimming the trailing separator makes "C:\x\" and "C:\x" share one journal and one
        // mutex.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRoot));
        journalPath = Path.Combine(root, ".xc2-update.json");
        // Uppercasing before hashing makes the mutex name ignore path case, and the hex digest
        // keeps it a fixed length.
        var id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            root.ToUpperInvariant())));
        mutex = new Mutex(false, "XC2PCEdition.Update." + id);
        var held = false;
        try
        {
            try
            {
                // A timeout of zero does not block: if another process holds the mutex, this
                // returns false.
                held = mutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // The previous owner exited without releasing, so ownership passes here and that
                // owner's journal is replayed just below.
                held = true;
            }

            if (!held)
                throw new IOException("Outra atualização está em andamento nesta instalação.");
            Recover();
        }
        catch
        {
            // On any failure the mutex is released only if it was taken, so a half-built instance
            // never keeps the lock.
            if (held) mutex.ReleaseMutex();
            mutex.Dispose();
            throw;
        }
    }

    public void Copy(string source, string destination, bool launcher = false) =>
        Add(destination, path => File.Copy(source, path), launcher);

    public void Copy(Func<Stream> openSource, string destination) =>
        Add(destination, path =>
        {
            using var input = openSource();
            // CreateNew fails instead of overwriting if the staging path already exists.
            using var output = File.Open(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            input.CopyTo(output);
        }, false);

    public void WriteHints(string destination, List<string> lines) =>
        Add(destination, path => File.WriteAllLines(path, lines, new UTF8Encoding(false)), false);

    private void Add(string destination, Action<string> stage, bool launcher = false)
    {
        var path = Path.GetFullPath(destination);
        // The check uses full paths and ignores case, so "a\B.dll" and "A\b.dll" count as the same
        // destination.
        if (pending.Any(p => p.Item.Destination.Equals(path,
            StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("O pacote contém destinos de atualização duplicados: " + path);
        pending.Add((new Replacement(path, File.Exists(path), launcher), stage));
    }

    public void Commit(CancellationToken ct = default)
    {
        if (pending.Count == 0) return;
        ct.ThrowIfCancellationRequested();
        var createdDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Walks up from each destination until it reaches an existing folder. Example: for
        // root\a\b\f.txt with only root present, it records root\a\b and root\a.
        foreach (var item in pending)
            for (var directory = Path.GetDirectoryName(item.Item.Destination);
                 directory != null && !Directory.Exists(directory);
                 directory = Path.GetDirectoryName(directory))
                createdDirectories.Add(directory);
        var journal = new Journal(
            Guid.NewGuid().ToString("N"),
            "staging",
            [.. pending.Select(p => p.Item)],
            [.. createdDirectories.OrderByDescending(d => d.Length)]);
        // The journal is saved before any file is staged, so a crash here still leaves a record
        // for cleaning up the siblings.
        Save(journal);
        try
        {
            foreach (var (item, stage) in pending)
            {
                ct.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);
                stage(Sibling(journal, item, "new"));
                // A leftover ".old" from an earlier commit would make the later move to that name
                // throw, so it is removed now.
                if (item.Launcher && File.Exists(Backup(journal, item)))
                    File.Delete(Backup(journal, item));
            }
            // This check comes after staging but before any original is moved. A failure here
            // rolls back in the staging phase, which only deletes the staged files.
            if (GameRunner.IsGameRunning())
                throw new InvalidOperationException("Feche o jogo antes de instalar a atualização.");
            // The journal must say "applying" before the first move, so recovery knows originals
            // may already be in backups.
            Save(journal with { Phase = "applying" });
            foreach (var item in journal.Files)
            {
                ct.ThrowIfCancellationRequested();
                if (item.HadOriginal)
                    File.Move(item.Destination, Backup(journal, item));
                File.Move(Sibling(journal, item, "new"), item.Destination);
            }
            Save(journal with { Phase = "committed" });
        }
        catch (Exception ex)
        {
            // If rollback also fails, both errors are reported and the journal stays, so the next
            // constructor retries.
            try { Recover(); }
            catch (Exception restore)
            { throw new IOException("A atualização falhou. A recuperação está pendente em " +
                journalPath + ".", new AggregateException(ex, restore)); }
            throw;
        }
        // The new files are already in place, so a cleanup failure is only logged; the journal
        // remains for a later retry.
        try { Recover(); }
        catch (IOException ex)
        { LauncherLog.Write("update cleanup pending: " + ex.Message); }
        catch (UnauthorizedAccessException ex)
        { LauncherLog.Write("update cleanup pending: " + ex.Message); }
    }

    private void Save(Journal record)
    {
        // Writing to a temporary file, flushing it, then renaming it over the journal leaves
        // either the old or the new complete journal after a crash.
        var temporary = journalPath + ".tmp";
        using (var stream = new FileStream(
            temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, record);
            stream.Flush(flushToDisk: true);
        }
        File.Move(temporary, journalPath, overwrite: true);
    }

    private void Recover()
    {
        if (!File.Exists(journalPath)) return;
        var record = JsonSerializer.Deserialize<Journal>(File.ReadAllBytes(journalPath));
        if (record == null || !Guid.TryParseExact(record.Id, "N", out _) || record.Phase is not
            ("staging" or "applying" or "committed"))
            throw new InvalidDataException("Registro de atualização inválido: " + journalPath);
        if (record.Phase == "applying" && GameRunner.IsGameRunning())
            throw new IOException("Feche o jogo antes de recuperar a atualização interrompida.");
        // Reverse order undoes the last replacement first.
        foreach (var item in record.Files.Reverse())
        {
            var newPath = Sibling(record, item, "new");
            var backupPath = Backup(record, item);
            if (record.Phase == "applying")
            {
                // A backup means the original was moved aside. If the new file is already at the
                // destination, it goes back to the staging path, which is deleted below.
                if (File.Exists(backupPath))
                {
                    if (File.Exists(item.Destination))
                        File.Move(item.Destination, newPath);
                    File.Move(backupPath, item.Destination);
                }
                else if (!item.HadOriginal && !File.Exists(newPath))
                {
                    File.Delete(item.Destination);
                }
            }
            else if (record.Phase == "committed" && !item.Launcher)
            {
                File.Delete(backupPath);
            }
            if (File.Exists(newPath))
                File.Delete(newPath);
        }
        // Created folders are removed only on rollback, and only when they are empty.
        if (record.Phase != "committed" && record.NewDirectories != null)
        {
            foreach (var directory in record.NewDirectories)
            {
                if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
                    Directory.Delete(directory);
            }
        }
        File.Delete(journalPath + ".tmp");
        // The journal is deleted last, so if any earlier step throws, the record survives and
        // recovery can run again.
        File.Delete(journalPath);
    }

    /// <summary>
    /// Example: for destination C:\g\a.dll, this gives C:\g\a.dll.xc2-&lt;Id&gt;.new.
    /// </summary>
    private static string Sibling(Journal record, Replacement item, string extension) =>
        item.Destination + ".xc2-" + record.Id + "." + extension;

    private static string Backup(Journal record, Replacement item) =>
        item.Launcher ? item.Destination + ".old" : Sibling(record, item, "bak");

    public void Dispose()
    {
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
