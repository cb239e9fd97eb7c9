/*
 * Makes, lists, restores and deletes .db backup files. A backup copies the live database into a
 * new file with a timestamped name, and a restore runs the same copy in the other direction.
 * Restore and delete accept only names that GetBackupFiles currently lists, so a name containing a
 * path is refused. Failures to create or restore come back as messages instead of exceptions.
 */
using CBT_Application.Data;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace CBT_Application.Services
{
    public class BackupFileInfo
    {
        public string FileName { get; set; } = string.Empty;
        public long SizeBytes { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Copies of the SQLite database in the Backups folder under the content root, made and
    /// put back with SQLite's online backup, so the running program keeps its connections.
    /// </summary>
    public class DatabaseBackupService
    {
        private readonly string _connectionString;
        private readonly string _backupFolder;

        public DatabaseBackupService(ApplicationDbContext dbContext, IWebHostEnvironment environment)
        {
            // The program's own connection string is read once, so every copy goes to or from the
            // same database the app uses.
            _connectionString = dbContext.Database.GetConnectionString()!;
            _backupFolder = Path.Combine(environment.ContentRootPath, "Backups");
        }

        public List<BackupFileInfo> GetBackupFiles()
        {
            if (!Directory.Exists(_backupFolder)) return new List<BackupFileInfo>();

            // Newest first by last write time; CreatedAt is reported in local time.
            return new DirectoryInfo(_backupFolder).GetFiles("*.db")
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Select(f => new BackupFileInfo { FileName = f.Name, SizeBytes = f.Length, CreatedAt = f.LastWriteTime })
                .ToList();
        }

        public async Task<(bool success, string path, string message)> CreateBackupAsync()
        {
            try
            {
                Directory.CreateDirectory(_backupFolder);
                // Local time down to milliseconds keeps names apart even for backups made within
                // the same second.
                var fileName = $"cbt_backup_{DateTime.Now:yyyyMMdd_HHmmss_fff}.db";
                var path = Path.Combine(_backupFolder, fileName);

                // The SQLite copy is synchronous, so it runs on the thread pool instead of
                // blocking the request.
                await Task.Run(() => Copy(_connectionString, FileConnection(path)));
                return (true, path, $"Backup created: {fileName}");
            }
            catch (Exception ex)
            {
                return (false, string.Empty, "Backup failed: " + ex.Message);
            }
        }

        public async Task<(bool success, string message)> RestoreFromBackupAsync(string fileName)
        {
            var path = BackupPath(fileName);
            if (path == null) return (false, "Backup file not found.");

            try
            {
                await Task.Run(() => Copy(FileConnection(path), _connectionString));
                return (true, $"Database restored from {fileName}.");
            }
            catch (Exception ex)
            {
                return (false, "Restore failed: " + ex.Message);
            }
        }

        public (bool success, string message) DeleteBackup(string fileName)
        {
            var path = BackupPath(fileName);
            if (path == null) return (false, "Backup file not found.");

            File.Delete(path);
            return (true, $"Backup {fileName} deleted.");
        }

        /// <summary>The full path of a listed backup, or null for any other name.</summary>
        private string? BackupPath(string? fileName) =>
            GetBackupFiles().Any(f => f.FileName == fileName) ? Path.Combine(_backupFolder, fileName!) : null;

        private static string FileConnection(string path) =>
            new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString();

        private static void Copy(string fromConnection, string toConnection)
        {
            using var source = new SqliteConnection(fromConnection);
            using var destination = new SqliteConnection(toConnection);
            source.Open();
            destination.Open();
            // SQLite's online backup replaces the whole destination database with the source's
            // contents.
            source.BackupDatabase(destination);
        }
    }
}
