/*
 * Creates a fresh folder under the system temp path for one test, writes files into it by relative
 * path, and deletes the folder tree on Dispose.
 */
namespace PrivaVo.Tests;

/// <summary>A scratch folder for one test, removed afterwards.</summary>
sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("privavo-").FullName;

    /// <summary>
    /// Creates any subfolders in the relative path before writing, and returns the full path.
    /// </summary>
    public string File(string relative, string text)
    {
        string full = System.IO.Path.Combine(Path, relative);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(full)!);
        System.IO.File.WriteAllText(full, text);
        return full;
    }

    public void Dispose()
    {
        // Errors while deleting are ignored, so Dispose does not throw.
        try { Directory.Delete(Path, true); } catch { }
    }
}
