using Billing.Application;
using Microsoft.Data.Sqlite;

namespace Billing.Infrastructure.Persistence;

public sealed class BackupService(AppPaths paths, TimeProvider clock) : IBackupService
{
    public string DefaultBackupFolder => paths.DefaultBackupFolder;

    /// <summary>
    /// Copies the live database through SQLite's online backup, so the copy is consistent even
    /// while the program is writing.
    /// </summary>
    public async Task<string> BackupAsync(string? folder = null, CancellationToken ct = default)
    {
        folder = string.IsNullOrWhiteSpace(folder) ? DefaultBackupFolder : folder;
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"billing-{clock.GetLocalNow():yyyyMMdd-HHmmss}.db");

        await using var source = new SqliteConnection($"Data Source={paths.DatabasePath}");
        await using var target = new SqliteConnection($"Data Source={path};Pooling=False");
        await source.OpenAsync(ct);
        await target.OpenAsync(ct);
        source.BackupDatabase(target);
        return path;
    }
}
