namespace Lanmerex.Tests;

/// <summary>Files a test changes in the shared data folder: Dispose puts each back as it was, or deletes it if it was not there.</summary>
internal sealed class SavedFiles(params string[] paths) : IDisposable
{
    private readonly Dictionary<string, byte[]?> _saved = paths.ToDictionary(p => p, p => File.Exists(p) ? File.ReadAllBytes(p) : null);

    public void Dispose()
    {
        foreach (var (path, bytes) in _saved)
        {
            if (bytes == null) File.Delete(path);
            else File.WriteAllBytes(path, bytes);
        }
    }
}
