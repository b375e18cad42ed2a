namespace Billing.Infrastructure.Persistence;

/// <summary>Where the program keeps its data: the database and, by default, its backups.</summary>
public sealed class AppPaths
{
    private readonly string _root;

    /// <summary>The program's folder under the user's local application data.</summary>
    public AppPaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GstBilling"))
    {
    }

    /// <summary>Another data folder, e.g. a temporary one for a test or a try.</summary>
    public AppPaths(string root) => _root = root;

    /// <summary>The data folder; created when first used.</summary>
    public string Root => Directory.CreateDirectory(_root).FullName;

    public string DatabasePath => Path.Combine(Root, "billing.db");

    public string DefaultBackupFolder => Path.Combine(Root, "Backups");
}
