// Stand-in for the Windows Script Host's WshShortcut (COM interop IWshRuntimeLibrary):
// Save writes the shortcut file as plain text holding its target, working folder and description.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShortcut
    {
        public WshShortcut(string fullName)
        {
            FullName = fullName;
        }

        public string FullName { get; }

        public string WorkingDirectory { get; set; }

        public string TargetPath { get; set; }

        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllLines(FullName, new[]
            {
                "TargetPath=" + TargetPath,
                "WorkingDirectory=" + WorkingDirectory,
                "Description=" + Description
            });
        }
    }
}
