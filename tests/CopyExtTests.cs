/*
 * Exercises the static CopyExt helpers on real folders: the whole-tree copy, the
 * extension-filtered copy and the file-or-folder copy. Each returns true on success and false when
 * the source is missing. The shared static Error field must come through a missing source
 * unchanged.
 */
using System;
using System.IO;
using Install.Core.Common;
using Xunit;

namespace Tests
{
    public class CopyExtTests : TempFolderTest
    {
        [Fact]
        public void CopyTakesTheWholeTreeAndOverwrites()
        {
            Write("src/a.txt", "new");
            Write("src/sub/deep/b.dll", "b");
            Write("dest/a.txt", "old");

            Assert.True(CopyExt.Copy(Path.Combine(root, "src"), Path.Combine(root, "dest")));

            Assert.Equal("new", Read("dest/a.txt"));
            Assert.Equal("b", Read("dest/sub/deep/b.dll"));
        }

        [Fact]
        public void CopyByExtensionTakesOnlyMatchingTopLevelFilesCaseSensitively()
        {
            Write("src/a.dll", "a");
            Write("src/main.exe", "m");
            Write("src/B.DLL", "B");
            Write("src/c.txt", "c");
            Write("src/sub/d.dll", "d");

            // B.DLL fails the filter because matching is case-sensitive. sub/d.dll fails because
            // only top-level files are taken, so dest gets no subfolders.
            Assert.True(CopyExt.Copy(Path.Combine(root, "src"), Path.Combine(root, "dest"), new[] { ".exe", ".dll" }));

            var copied = Array.ConvertAll(Directory.GetFiles(Path.Combine(root, "dest")), Path.GetFileName);
            // Directory.GetFiles promises no order, so an ordinal sort keeps the comparison
            // stable.
            Array.Sort(copied, StringComparer.Ordinal);
            Assert.Equal(new[] { "a.dll", "main.exe" }, copied);
            Assert.Empty(Directory.GetDirectories(Path.Combine(root, "dest")));
        }

        [Fact]
        public void CopyFileOrDirectoryCopiesAFileToThePathGivenAndAFolderAsATree()
        {
            var file = Write("src/a.txt", "a");
            Write("src/sub/b.txt", "b");

            // A file source is copied to exactly the target path given, here under a new name.
            Assert.True(CopyExt.CopyFileOrDirectory(file, Path.Combine(root, "renamed.txt")));
            Assert.True(CopyExt.CopyFileOrDirectory(Path.Combine(root, "src"), Path.Combine(root, "tree")));

            Assert.Equal("a", Read("renamed.txt"));
            Assert.Equal("b", Read("tree/sub/b.txt"));
        }

        [Fact]
        public void AMissingSourceReturnsFalseAndLeavesErrorAsItWas()
        {
            var missing = Path.Combine(root, "missing");
            var dest = Path.Combine(root, "dest");
            var before = new Exception("before");
            // Error is static, so it is preset to a known object to prove the failing calls do not
            // overwrite it.
            CopyExt.Error = before;

            Assert.False(CopyExt.Copy(missing, dest));
            Assert.False(CopyExt.Copy(missing, dest, new[] { ".dll" }));
            Assert.False(CopyExt.CopyFileOrDirectory(missing, dest));

            Assert.Same(before, CopyExt.Error);
            // A failed copy does not create the destination folder either.
            Assert.False(Directory.Exists(dest));
        }
    }
}
