using System.Text;

namespace AlmeRia;

/// <summary>
/// Replaces a file as a whole: readers see the old text or the new one, never a part.
/// </summary>
internal static class AtomicJournal
{
    internal static void Write(string path, string text, Action? beforeCommit = null)
    {
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(Encoding.UTF8.GetBytes(text));
                stream.Flush(true);
            }
            beforeCommit?.Invoke();
            File.Move(temp, path, true);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }
}
