/*
 * Drives the built CopyAndRunConsole.exe as a child mono process from a fresh temporary folder.
 * Each test feeds it a settings file written with the program's own CopyAndRunConsoleArgs type,
 * then checks both its console text and the files it leaves behind. The constructor gives every
 * test its own copy of the exe, and Run joins stdout and stderr into one string so assertions can
 * match a message from either stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using CopyAndRunConsole;
using Newtonsoft.Json;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the built exe under mono from a folder where it stands alone, without Newtonsoft.Json.dll.
    /// </summary>
    public class CopyAndRunConsoleTests : TempFolderTest
    {
        readonly string exe;

        public CopyAndRunConsoleTests()
        {
            exe = Path.Combine(root, "CopyAndRunConsole.exe");
            // The base constructor has already created root. The copy sits there alone, so the
            // embedded Newtonsoft.Json has to load without a DLL beside it.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CopyAndRunConsole.exe"), exe);
        }

        /// <summary>
        /// Returns what the program and anything it started wrote to stdout and stderr.
        /// </summary>
        string Run(string arguments)
        {
            // The exe path is quoted because a temporary path may contain spaces.
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = root,
            };
            // Gives the child a UTF-8 locale to match the UTF-8 decoding set above, so the Chinese
            // messages compare intact.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            using (var process = Process.Start(info))
            {
                // Stderr drains asynchronously while stdout is read to its end. Neither pipe can
                // then fill up and block the child while the parent waits on the other.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }

        [Fact]
        public void ClearsRefillsAndStartsTheTarget()
        {
            // A copy of the program itself is the target's exe: started with no argument, it
            // prints its no-settings-path message.
            File.Copy(exe, Write("src/main.exe", ""), true);
            // The assertions below pin the result in dest. Old top-level .dll files go and .txt
            // files stay, and the old x64 tree is replaced rather than merged. From src, notes.txt
            // is not copied, while the .dll, the .exe and the x64 and x86 trees are.
            Write("src/a.dll", "new");
            Write("src/notes.txt", "not copied");
            Write("src/x64/sub/file", "64");
            Write("src/x86/file", "86");
            Write("dest/old.dll", "old");
            Write("dest/keep.txt", "kept");
            Write("dest/x64/file", "old");
            var settings = Write("settings.json", JsonConvert.SerializeObject(new CopyAndRunConsoleArgs
            {
                sourceDirName = Path.Combine(root, "src"),
                destDirName = Path.Combine(root, "dest"),
                exe = "main.exe",
            }));

            var output = Run(settings);

            Assert.False(Exists("dest/old.dll"));
            Assert.False(Exists("dest/x64/file"));
            Assert.True(Exists("dest/keep.txt"));
            Assert.False(Exists("dest/notes.txt"));
            Assert.Equal("new", Read("dest/a.dll"));
            Assert.True(Exists("dest/main.exe"));
            Assert.True(Exists("dest/x64/sub/file"));
            Assert.True(Exists("dest/x86/file"));
            // The copied main.exe is started with no argument, so its message proves the target
            // ran.
            Assert.Contains("没有输入参数文件路径", output);
        }

        [Fact]
        public void RefusesMissingOrBadSettingsAndTouchesNoFolder()
        {
            Write("dest/old.dll", "old");
            // This JSON is cut off. Its relative "dest" would resolve against the working
            // directory root, so the final assertion shows that a parse failure leaves that folder
            // untouched.
            var bad = Write("bad.json", "{\"sourceDirName\": \"src\", \"destDirName\": \"dest\"");
            var noSource = Write("nosource.json", JsonConvert.SerializeObject(new CopyAndRunConsoleArgs
            {
                sourceDirName = Path.Combine(root, "missing"),
                destDirName = Path.Combine(root, "new"),
                exe = "main.exe",
            }));

            Assert.Contains("没有输入参数文件路径", Run(""));
            Assert.Contains("参数文件不存在", Run(Path.Combine(root, "missing.json")));
            Assert.Contains("Newtonsoft.Json.JsonSerializationException", Run(bad));
            Assert.Contains("源文件夹不存在", Run(noSource));

            Assert.True(Exists("dest/old.dll"));
        }
    }
}
