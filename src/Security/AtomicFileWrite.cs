using System.IO;
using System.Text;

namespace JalsaVia.Security
{
    /// <summary>
    /// Replaces a file so that a reader never sees it half written: the text
    /// goes to a temp file in the same folder, which is then moved over the target.
    /// </summary>
    public static class AtomicFileWrite
    {
        public static void WriteAllText(string path, string contents)
        {
            string temp = path + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = new UTF8Encoding(false).GetBytes(contents ?? string.Empty);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
    }
}
