/*
 * Reads a JSON argument file named by the first command-line argument into a
 * CopyAndRunConsoleArgs, prints it, and waits five seconds. It then deletes the destination
 * folder's top-level .exe and .dll files and its x64 and x86 subfolders. Next it copies the source
 * folder's top-level .exe and .dll files, and the whole x64 and x86 subtrees when they exist,
 * using CopyExt. Finally it starts the named exe from the destination folder. Each failure writes
 * to standard error and returns before any later step runs, so nothing is started after a failed
 * copy.
 */
using Install.Core.Common;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;

namespace CopyAndRunConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            var error = Console.Error;
            var output = Console.Out;
            // Only args[0] is used; any further arguments are ignored.
            if (args == null || args.Count() == 0)
            {
                error.WriteLine("没有输入参数文件路径");
                return;
            }
            else
            {
                var argsFileName = args[0];
                output.WriteLine("读取" + argsFileName + " 参数文件");
                if (!File.Exists(argsFileName))
                {
                    error.WriteLine("参数文件不存在");
                    return;
                }
                else
                {
                    CopyAndRunConsoleArgs copyArgs;
                    // A read failure or invalid JSON prints the exception and ends the run before
                    // anything is deleted.
                    try
                    {
                        string fileJson = File.ReadAllText(argsFileName);
                        copyArgs = JsonConvert.DeserializeObject<CopyAndRunConsoleArgs>(fileJson);
                    }
                    catch (Exception e)
                    {
                        error.WriteLine(e);
                        return;
                    }
                    // An empty file or a JSON null deserializes to null.
                    if (copyArgs == null)
                    {
                        error.WriteLine("参数文件内容为空");
                        return;
                    }
                    output.WriteLine(JsonConvert.SerializeObject(copyArgs,Formatting.Indented));
                    output.WriteLine("等待5秒");
                    System.Threading.Thread.Sleep(5000);
                    var destDirName = copyArgs.destDirName;
                    // old files delete
                    {
                        output.WriteLine("删除 " + destDirName + " 内的全部 *.exe / *.dll / x64文件夹 /x86文件夹");
                        // A null destDirName makes the DirectoryInfo constructor throw, which is
                        // not caught here; a folder that does not exist simply skips deletion, and
                        // the later copy creates it.
                        var dirInfo = new DirectoryInfo(destDirName);
                        if (dirInfo.Exists)
                        {
                            //删除exe文件
                            var files = dirInfo.GetFiles("*.exe");
                            // Only files directly inside destDirName are matched, so binaries in
                            // other subfolders stay in place.
                            foreach (var f in files) File.Delete(f.FullName);
                            //删除dll文件
                            files = dirInfo.GetFiles("*.dll");
                            foreach (var f in files) File.Delete(f.FullName);
                            //删除x64文件夹
                            var libsPath = Path.Combine(destDirName, "x64");
                            // The delete is recursive, so everything inside x64 or x86 is removed,
                            // not only binaries.
                            if (System.IO.Directory.Exists(libsPath)) System.IO.Directory.Delete(libsPath, true);
                            //删除x86文件夹
                            libsPath = Path.Combine(destDirName, "x86");
                            if (System.IO.Directory.Exists(libsPath)) System.IO.Directory.Delete(libsPath, true);
                        }
                    }

                    var sourceDirName = copyArgs.sourceDirName;
                    // 复制目录
                    {
                        output.WriteLine("复制到 " + destDirName + " 内的全部 *.exe 与 *.dll");

                        //不复制资源文件
                        var copied = CopyExt.Copy(sourceDirName, destDirName, new[] { ".exe", ".dll" });
                        if (!copied)
                        {
                            // A missing source folder returns false without setting CopyExt.Error.
                            error.WriteLine(CopyExt.Error == null ? "源文件夹不存在" : CopyExt.Error.ToString());
                            return;
                        }
                        // The x64 and x86 trees use the unfiltered overload, so every file and
                        // nested folder in them is copied, overwriting files of the same name.
                        if (Directory.Exists(Path.Combine(sourceDirName, "x64")))
                        {
                            output.WriteLine("复制到 " + destDirName + "\\x64");
                            copied = CopyExt.Copy(Path.Combine(sourceDirName, "x64"), Path.Combine(destDirName, "x64"));
                            if (!copied)
                            {
                                error.WriteLine(CopyExt.Error.ToString());
                                return;
                            }
                        }
                        if (Directory.Exists(Path.Combine(sourceDirName, "x86")))
                        {
                            output.WriteLine("复制到 " + destDirName + "\\x86");
                            copied = CopyExt.Copy(Path.Combine(sourceDirName, "x86"), Path.Combine(destDirName, "x86"));
                            if (!copied)
                            {
                                error.WriteLine(CopyExt.Error.ToString());
                                return;
                            }
                        }

                    }

                    // 运行
                    var exe = copyArgs.exe;
                    {
                        //运行目标文件
                        System.Diagnostics.Process.Start(destDirName + "\\" + exe);
                    }
                }

            }
        }
    }
}
