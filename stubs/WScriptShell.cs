// Stand-in for the Windows shell's WScript.Shell object, which Mono lacks: a shortcut is saved
// as a text file of its fields. Setup compiles it in only where the OS is not Windows.
using System.IO;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public class WScriptShell
{
    public WshShortcut CreateShortcut(string path) { return new WshShortcut(path); }
}

public class WshShortcut
{
    readonly string path;
    public string TargetPath, WorkingDirectory, IconLocation;

    public WshShortcut(string path) { this.path = path; }

    public void Save()
    {
        string folder = Path.GetDirectoryName(path);
        if (folder.Length > 0) Directory.CreateDirectory(folder);
        File.WriteAllText(path, "TargetPath=" + TargetPath + "\nWorkingDirectory=" + WorkingDirectory + "\nIconLocation=" + IconLocation + "\n");
    }
}
