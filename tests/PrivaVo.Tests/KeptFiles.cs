namespace PrivaVo.Tests;

/// <summary>The program's own files (beside the test build) kept aside for one test, cleared, and put back afterwards.</summary>
sealed class KeptFiles : IDisposable
{
    readonly Dictionary<string, byte[]?> _was = new();

    public KeptFiles(params string[] files)
    {
        foreach (string file in files.SelectMany(f => new[] { f, f + ".bak" }))
            _was[file] = File.Exists(file) ? File.ReadAllBytes(file) : null;
        Clear();
    }

    public void Clear()
    {
        foreach (string file in _was.Keys) File.Delete(file);
    }

    public void Dispose()
    {
        Clear();
        foreach (var (file, bytes) in _was)
            if (bytes is not null) File.WriteAllBytes(file, bytes);
    }
}
