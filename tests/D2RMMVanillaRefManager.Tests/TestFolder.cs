/*
 * Gives each test its own uniquely named folder under the system temp directory and deletes it on
 * dispose.
 */
using System;
using System.IO;
using System.Text;

namespace D2RMMVanillaRefManager.Tests
{
    internal sealed class TestFolder : IDisposable
    {
        public TestFolder()
        {
            Root = Path.Combine(Path.GetTempPath(), "dvrm-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
        }

        public string Root { get; }

        public string Write(string relativePath, string content)
        {
            // Callers write paths with forward slashes, which are converted for the current
            // platform.
            string path = Path.Combine(Root, relativePath.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writes UTF-8 without a BOM, so file bytes and hashes hold only the given text.
            File.WriteAllText(path, content, new UTF8Encoding(false));
            return path;
        }

        public void Dispose()
        {
            // Cleanup failures are swallowed so that disposal never hides a test's own result.
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
