/*
 * Lays out the per-user update folders and turns inventory-relative paths into full paths. Each
 * resolved path must stay inside its root and must not pass through a reparse point.
 */
using System.IO;
using SelmeBex.Domain.Updates;

namespace SelmeBex.Services.Updates;

public sealed class UpdatePaths
{
    public string Root { get; }
    public string Runs => Path.Combine(Root, "Updates", "runs");
    public string Application => Path.Combine(Root, "Application");
    public string Current => Path.Combine(Application, "current");

    public UpdatePaths(string root) { Root = Path.GetFullPath(root); }

    public static UpdatePaths ForCurrentUser()
    {
        return new UpdatePaths(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SytaBex"));
    }

    /// <summary>
    /// The "N" format gives 32 hex digits without hyphens, one folder per run.
    /// </summary>
    public string Run(Guid id) => Path.Combine(Runs, id.ToString("N"));

    public static void RejectLinks(string path)
    {
        // Walks from the full path up to the drive root and skips parts that do not exist. Each
        // existing folder on the way is checked.
        for (DirectoryInfo? current = new(Path.GetFullPath(path)); current != null; current = current.Parent)
            if (current.Exists && (current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Ссылки в каталоге установки запрещены.");
        // DirectoryInfo.Exists is false for a file, so the file itself needs this separate check.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException("Ссылки в файлах установки запрещены.");
    }

    public static string FileIn(string root, string relative)
    {
        UpdatePackagePolicy.ValidatePath(relative);
        // The trailing separator keeps a sibling from passing the prefix test: root "C:\App"
        // becomes "C:\App\", which "C:\AppX\f" does not start with.
        var directory = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!path.StartsWith(directory, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Файл вне каталога установки.");
        // This runs after the containment check, so the resolved path is known to lie under the
        // root.
        RejectLinks(path);
        return path;
    }
}
