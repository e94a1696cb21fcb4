// Stand-in for the COM shell object WScript.Shell, which Mono cannot activate: CreateShortcut
// gives a shortcut whose Save() writes a plain text link file ("Name=value" lines), not a
// binary .lnk.
using System.IO;

namespace WScript
{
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
        public int WindowStyle { get; set; }
        public string IconLocation { get; set; }
        public string Description { get; set; }
        public string Arguments { get; set; }

        public void Save()
        {
            File.WriteAllLines(path, new[] {
                "TargetPath=" + TargetPath,
                "WorkingDirectory=" + WorkingDirectory,
                "WindowStyle=" + WindowStyle,
                "IconLocation=" + IconLocation,
                "Description=" + Description,
                "Arguments=" + Arguments,
            });
        }
    }
}
