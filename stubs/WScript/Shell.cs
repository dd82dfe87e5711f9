// Stand-in for Windows' WScript.Shell COM object, which Mono lacks: CreateShortcut returns a link
// whose Save writes the values set on it, as plain text, to the link's path.
using System.IO;
using System.Runtime.InteropServices;

namespace WScript
{
    [ProgId("WScript.Shell")]
    public class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            return new Shortcut(path);
        }
    }

    public class Shortcut
    {
        private readonly string path;

        public Shortcut(string path)
        {
            this.path = path;
        }

        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }

        public void Save()
        {
            File.WriteAllLines(path, new[]
            {
                "TargetPath=" + TargetPath,
                "WorkingDirectory=" + WorkingDirectory,
                "IconLocation=" + IconLocation,
                "Description=" + Description
            });
        }
    }
}
