namespace CopyAndRunConsole
{
    /// <summary>
    /// Filled from the JSON settings file, with the field names as keys.
    /// </summary>
    public class CopyAndRunConsoleArgs
    {
        //必须是文件夹
        //文件夹下是exe/dll文件及libs文件夹和dlls文件夹，及子文件夹
        public string sourceDirName;
        //必须是文件夹
        //要运行的文件夹
        public string destDirName;
        //文件夹内的exe内的路径
        //如main.exe
        public string exe;
    }
}
