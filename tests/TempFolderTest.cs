/*
 * Base for file-system tests. Each instance makes a uniquely named folder under the temp path, and
 * xUnit's Dispose call removes it with everything inside. The helpers take paths relative to that
 * folder.
 */
using System;
using System.IO;

namespace Tests
{
    /// <summary>
    /// Gives each test a new temporary folder, root, deleted after it.
    /// </summary>
    public abstract class TempFolderTest : IDisposable
    {
        protected readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        protected TempFolderTest()
        {
            Directory.CreateDirectory(root);
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        protected string Write(string relativePath, string text)
        {
            var path = Path.Combine(root, relativePath);
            // Creating the parent folders first lets a caller write a nested path such as
            // "src/x64/sub/file" in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        protected string Read(string relativePath)
        {
            return File.ReadAllText(Path.Combine(root, relativePath));
        }

        protected bool Exists(string relativePath)
        {
            return File.Exists(Path.Combine(root, relativePath));
        }
    }
}
