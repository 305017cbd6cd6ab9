// Part of the stand-in for the game's server (a plain stand-in, not the real server).
namespace Cross_platform.Server.Database;

/// <summary>Dated copies of a host's data directory, kept in its "backups" folder.</summary>
public static class DataBackup
{
    private const string Folder = "backups";

    /// <summary>Copies the files of <paramref name="dataDirectory"/> (not its backups) into
    /// backups/yyyyMMdd-HHmmss-fff and deletes all but the newest <paramref name="keep"/> backups.
    /// Does nothing when there is nothing to copy; logs instead of throwing.</summary>
    public static void Snapshot(string dataDirectory, int keep, Action<string> log)
    {
        try
        {
            if (!Directory.Exists(dataDirectory)) return;
            var root = Path.Combine(dataDirectory, Folder);
            var files = Directory.GetFiles(dataDirectory, "*", SearchOption.AllDirectories)
                .Where(f => !Path.GetRelativePath(dataDirectory, f).StartsWith(Folder + Path.DirectorySeparatorChar))
                .ToList();
            if (files.Count == 0) return;
            var target = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff"));
            for (int n = 1; Directory.Exists(target); n++) target = Path.Combine(root, DateTime.Now.ToString("yyyyMMdd-HHmmss-fff") + "-" + n);
            foreach (var f in files)
            {
                var to = Path.Combine(target, Path.GetRelativePath(dataDirectory, f));
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(f, to);
            }
            foreach (var old in Directory.GetDirectories(root).OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal).Skip(Math.Max(0, keep)))
                Directory.Delete(old, recursive: true);
            log($"backed up {files.Count} file(s) to {target}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            log("backup failed: " + e.Message);
        }
    }
}
