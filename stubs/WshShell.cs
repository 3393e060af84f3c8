/*
 * Stand-in for the Windows Script Host's COM class WshShell, which is not on this machine. Its
 * shortcuts are plain text files: Save writes TargetPath, Arguments, WorkingDirectory and
 * Description at the shortcut's path, a line each.
 */
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string PathLink)
        {
            return new WshShortcut(PathLink);
        }
    }

    public class WshShortcut : IWshShortcut
    {
        private readonly string fullName;

        public WshShortcut(string fullName)
        {
            this.fullName = fullName;
        }

        public string Arguments { get; set; }
        public string Description { get; set; }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }

        // The places of the shell's members that the launcher leaves out.
        void IWshShortcut._VtblGap1_1() { }
        void IWshShortcut._VtblGap2_5() { }
        void IWshShortcut._VtblGap3_2() { }
        void IWshShortcut._VtblGap4_1() { }

        public void Save()
        {
            File.WriteAllLines(fullName, new[] { TargetPath, Arguments, WorkingDirectory, Description });
        }
    }
}
