// Stand-in for SQL Server, used for the module's backup/restore jobs.
// The "server" side: databases are the sub-folders of the data folder; this file
// understands the few statements the module sends and carries them out on disk.
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

// An error reported to the client as a TDS ERROR token.
public sealed class SqlError : Exception {
    public SqlError(int number, byte severity, string message) : base(message) {
        Number = number;
        Class = severity;
    }

    public int Number { get; }
    public byte Class { get; }
}

public sealed class Store {
    // Backup files are zip archives of the database folder, marked with this archive comment.
    const string Marker = "SQL Server stand-in database backup";
    const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant;
    const string DbName = @"(?<db>@\w+|\[(?:[^\]]|\]\])+\]|[A-Za-z_][\w@$#]*)";
    const string FileName = @"(?<file>@\w+|N?'(?:[^']|'')*')";
    static readonly string[] SystemDatabases = { "master", "tempdb", "model", "msdb" };
    static readonly Regex ListRx = new(@"^\s*SELECT\s+name\s+FROM\s+(?:master\.)?sys\.databases\s+WHERE\s+name\s+NOT\s+IN\s*"
        + @"\(\s*'master'\s*,\s*'tempdb'\s*,\s*'model'\s*,\s*'msdb'\s*\)\s*;?\s*$", Options);
    static readonly Regex BackupRx = new($@"^\s*BACKUP\s+DATABASE\s+{DbName}\s+TO\s+DISK\s*=\s*{FileName}\s*;?\s*$", Options);
    static readonly Regex RestoreRx = new($@"^\s*RESTORE\s+DATABASE\s+{DbName}\s+FROM\s+DISK\s*=\s*{FileName}\s+WITH\s+REPLACE\s*;?\s*$", Options);

    readonly object gate = new();

    public Store(string root) {
        Root = root;
        Directory.CreateDirectory(root);
    }

    public string Root { get; }

    // Runs one statement; returns the rows of its single "name" column, or null when it has no result set.
    public List<string>? Execute(string sql, IReadOnlyDictionary<string, string?> parameters) {
        if (ListRx.IsMatch(sql))
            return ListDatabases();
        Match m = BackupRx.Match(sql);
        if (m.Success) {
            Backup(Value(m.Groups["db"].Value, parameters), Value(m.Groups["file"].Value, parameters));
            return null;
        }
        m = RestoreRx.Match(sql);
        if (m.Success) {
            Restore(Value(m.Groups["db"].Value, parameters), Value(m.Groups["file"].Value, parameters));
            return null;
        }
        string word = Regex.Match(sql, @"\S+").Value;
        throw new SqlError(102, 16, $"Incorrect syntax near '{word}'. (This SQL Server stand-in only supports the module's backup/restore statements.)");
    }

    List<string> ListDatabases() {
        // Names come back sorted case-insensitively, whereas SQL Server returns this query, which
        // has no ORDER BY, in no guaranteed order.
        return Directory.GetDirectories(Root)
            .Select(d => Path.GetFileName(d))
            .Where(n => !SystemDatabases.Contains(n, StringComparer.OrdinalIgnoreCase))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    void Backup(string db, string file) {
        lock (gate) {
            string? dir = Folder(db);
            if (dir == null || !Directory.Exists(dir))
                throw new SqlError(911, 16, $"Database '{db}' does not exist. Make sure that the name is entered correctly.");
            try {
                // FileMode.Create replaces any existing file, unlike SQL Server's default NOINIT,
                // which appends a new backup set to an existing media file.
                using var stream = new FileStream(file, FileMode.Create, FileAccess.Write);
                using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
                zip.Comment = Marker;
                foreach (string path in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    zip.CreateEntryFromFile(path, Path.GetRelativePath(dir, path).Replace('\\', '/'));
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException) {
                throw new SqlError(3201, 16, $"Cannot open backup device '{file}'. Operating system error: {ex.Message}");
            }
        }
    }

    void Restore(string db, string file) {
        lock (gate) {
            string dir = Folder(db) ?? throw new SqlError(3013, 16, $"RESTORE DATABASE is terminating abnormally: '{db}' is not a valid database name.");
            if (!File.Exists(file))
                throw new SqlError(3201, 16, $"Cannot open backup device '{file}'. Operating system error 2(The system cannot find the file specified.).");
            try {
                using (ZipArchive zip = ZipFile.OpenRead(file)) {
                    // Only zip files written by Backup pass this check, so a genuine SQL Server
                    // .bak file fails here with error 3241 instead of being restored.
                    if (zip.Comment != Marker)
                        throw new InvalidDataException("not a backup");
                    foreach (ZipArchiveEntry entry in zip.Entries) {
                        using Stream s = entry.Open();
                        s.CopyTo(Stream.Null);
                    }
                }
                if (Directory.Exists(dir))
                    Directory.Delete(dir, true);
                Directory.CreateDirectory(dir);
                ZipFile.ExtractToDirectory(file, dir);
            } catch (InvalidDataException) {
                throw new SqlError(3241, 16, $"The media family on device '{file}' is incorrectly formed. SQL Server cannot process this media family.");
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
                throw new SqlError(3201, 16, $"Cannot open backup device '{file}'. Operating system error: {ex.Message}");
            }
        }
    }

    // The folder of a database, or null when the name cannot be a folder name.
    string? Folder(string db) {
        if (db.Length == 0 || db.Length > 128 || db is "." or ".." || db.IndexOfAny(new[] { '/', '\\', '\0' }) >= 0)
            return null;
        return Path.Combine(Root, db);
    }

    // Value of a name/path token: a @parameter, a [quoted] name, a 'string' literal or a plain identifier.
    static string Value(string token, IReadOnlyDictionary<string, string?> parameters) {
        if (token.StartsWith('@')) {
            if (!parameters.TryGetValue(token, out string? value))
                throw new SqlError(137, 15, $"Must declare the scalar variable \"{token}\".");
            return value ?? "";
        }
        if (token.StartsWith('['))
            return token[1..^1].Replace("]]", "]");
        if (token.EndsWith('\''))
            return token[(token.IndexOf('\'') + 1)..^1].Replace("''", "'");
        return token;
    }
}
