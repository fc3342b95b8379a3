// Stand-in for the Windows Script Host COM library (IWshRuntimeLibrary). A shortcut is saved as an executable shell
// script that starts its target with mstsc; its Description and IconLocation are comment lines.
using System.Diagnostics;
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string IconLocation { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut { FullName = pathLink };
        }
    }

    class WshShortcut : IWshShortcut
    {
        public string FullName { get; set; }
        public string Description { get; set; }
        public string IconLocation { get; set; }
        public string TargetPath { get; set; }

        // Windows paths (with MONO_IOMAP=all) name the same files with / for \.
        public void Save()
        {
            File.WriteAllText(FullName, "#!/bin/sh\n# " + Description + "\n# " + IconLocation + "\nexec mstsc '" + TargetPath.Replace('\\', '/') + "'\n");
            Process.Start("chmod", "+x '" + FullName.Replace('\\', '/') + "'").WaitForExit();
        }
    }
}
