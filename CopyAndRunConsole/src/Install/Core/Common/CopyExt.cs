/*
 * Copies folders and reports the outcome as a bool, keeping the most recent copy exception in the
 * shared static Error. Copy without a filter mirrors all files and subfolders recursively. The
 * filtered Copy copies only top-level files whose names end with one of the given suffixes.
 * CopyFileOrDirectory chooses between copying a single file and a recursive folder copy. A missing
 * source returns false without setting Error, and a success never clears it, so Error read after a
 * false may hold an exception from an earlier call.
 */
using System;
using System.IO;
using System.Linq;

namespace Install.Core.Common
{
    public static class CopyExt
    {
        /// <summary>
        /// Static and shared by every caller and every overload, so concurrent copies overwrite
        /// each other's value.
        /// </summary>
        public static Exception Error;
        public static bool Copy(string sourceDirName, string destDirName)
        {
            if (!Directory.Exists(sourceDirName))//要复制的文件目录是否存在
            {
                return false;
            }
            else
            {
                if (!Directory.Exists(destDirName))//复制到的目标文件存在不存在，不存在则创建
                {
                    // CreateDirectory also creates any missing parent folders of destDirName.
                    Directory.CreateDirectory(destDirName);//创建文件目录
                }
                string[] files = Directory.GetFiles(sourceDirName);//获取该目录下的全部文件
                foreach (string fromFileName in files)//遍历全部的文件
                {
                    string toFilename = Path.GetFileName(fromFileName);
                    string destFileName = Path.Combine(destDirName, toFilename);
                    try
                    {
                        // Existing files are overwritten; the first failure stops the whole copy,
                        // and files already copied stay at the destination.
                        File.Copy(fromFileName, destFileName, true);//复制文件
                    }
                    catch (Exception ex)
                    {
                        Error = ex;
                        return false;
                    }
                }
                string[] dirs = Directory.GetDirectories(sourceDirName);//获取要复制的目录下的全部的目录
                foreach (var fromDirName in dirs)//遍历该目录下的全部目录
                {
                    var toDirName = Path.GetFileName(fromDirName);
                    var folderName = Path.Combine(destDirName, toDirName);
                    // Recursion depth follows the folder nesting; a failure in one subfolder stops
                    // the remaining sibling folders from being copied.
                    if (!Copy(fromDirName, folderName))//目录的复制也用到了这个函数
                    {
                        return false;
                    }

                }
                return true;
            }
        }

        public static bool CopyFileOrDirectory(string src, string dest)
        {

            // When src is an existing file, dest is treated as a file path; otherwise src goes to
            // the recursive folder copy, which returns false if src is not a folder either.
            if (File.Exists(src))
            {
                try
                {
                    File.Copy(src, dest, true);//复制文件
                }
                catch (Exception ex)
                {
                    Error = ex;
                    return false;
                }
                return true;
            }
            return Copy(src, dest);
        }

        public static bool Copy(string sourceDirName, string destDirName, string[] extnames)
        {
            if (!Directory.Exists(sourceDirName))//要复制的文件目录是否存在
            {
                return false;
            }
            else
            {
                if (!Directory.Exists(destDirName))//复制到的目标文件存在不存在，不存在则创建
                {
                    Directory.CreateDirectory(destDirName);//创建文件目录
                }
                string[] files = Directory.GetFiles(sourceDirName);//获取该目录下的全部文件
                foreach (string fromFileName in files)//遍历全部的文件
                {
                    // A plain suffix test on the full path, case-sensitive: ".dll" matches "a.dll"
                    // but not "a.DLL".
                    if (extnames.Any(ext => fromFileName.EndsWith(ext)))
                    {
                        string toFilename = Path.GetFileName(fromFileName);
                        string destFileName = Path.Combine(destDirName, toFilename);
                        try
                        {
                            File.Copy(fromFileName, destFileName, true);//复制文件
                        }
                        catch (Exception ex)
                        {
                            Error = ex;
                            return false;
                        }
                    }
                }
                // Subfolders of sourceDirName are never visited by this overload.
                return true;
            }
        }
    }
}
