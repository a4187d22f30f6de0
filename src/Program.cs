/*
 * A per-user installer and uninstaller for Prism, built as one WinForms executable. With
 * "/uninstall" as the first argument it goes straight to Uninstall; otherwise it shows a dialog
 * whose button runs Install and, after a successful install, launches the installed Prism.exe.
 * Install unpacks the embedded zip resource "PrismPayload" under LocalApplicationData and copies
 * the running executable there as Uninstall.exe. It also creates desktop and Start menu shortcuts
 * and writes an uninstall entry under HKCU that calls that copy with /uninstall. Uninstall removes
 * a fixed list of files, both shortcuts and that registry key.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Drawing;
using System.Windows.Forms;

static class Setup
{
    /// <summary>
    /// Install root shared by Install, Shortcut and Uninstall; every extracted path must resolve
    /// inside it.
    /// </summary>
    static readonly string InstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Prism");
    /// <summary>
    /// Created under HKCU by Install and removed by Uninstall, so no machine-wide registry write is
    /// made.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Prism";

    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        // Matches the argument that Install writes into UninstallString; it must be the exact
        // first argument.
        if (args.Length > 0 && args[0] == "/uninstall") { Uninstall(); return; }
        var form = new Form { Text = "安装 Prism", ClientSize = new Size(480, 280), StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, BackColor = Color.FromArgb(23, 27, 35), ForeColor = Color.White };
        form.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        var title = new Label { Text = "Prism", Font = new Font("Segoe UI", 28, FontStyle.Bold), Location = new Point(30, 24), AutoSize = true };
        var text = new Label { Text = "应用 · 广场 · 工具箱\n\n安装到你的用户目录，无需管理员权限。\n使用在线服务，需要网络和当前网站的访问权限。", Location = new Point(32, 88), Size = new Size(420, 94) };
        var button = new Button { Text = "安装 Prism", Location = new Point(300, 212), Size = new Size(145, 40), BackColor = Color.FromArgb(138, 180, 248), ForeColor = Color.Black, FlatStyle = FlatStyle.Flat };
        // Captured by the click handler so the same button installs on its first click and, after
        // success, starts Prism.exe and closes the form.
        bool installed = false;
        button.Click += (s, e) => {
            if (installed) { Process.Start(Path.Combine(InstallDir, "Prism.exe")); form.Close(); return; }
            button.Enabled = false;
            // On failure the exception text is shown and the button is re-enabled to retry;
            // re-running is possible because extraction overwrites existing files.
            try { Install(); installed = true; text.Text = "安装完成。已创建桌面与开始菜单快捷方式。"; button.Text = "打开 Prism"; button.Enabled = true; }
            catch (Exception ex) { text.Text = "安装未完成：" + ex.Message; button.Text = "重试安装"; button.Enabled = true; }
        };
        form.Controls.Add(title); form.Controls.Add(text); form.Controls.Add(button);
        Application.Run(form);
    }

    static void Install()
    {
        Directory.CreateDirectory(InstallDir);
        using (var input = typeof(Setup).Assembly.GetManifestResourceStream("PrismPayload"))
        using (var archive = new ZipArchive(input))
            foreach (var entry in archive.Entries)
            {
                // Resolves ".." segments so the check below sees the real target; an entry like
                // "../x.exe" lands outside InstallDir and aborts the install with an exception.
                var path = Path.GetFullPath(Path.Combine(InstallDir, entry.FullName));
                if (!path.StartsWith(InstallDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new Exception("安装文件路径无效");
                // An entry with an empty Name is a directory entry (its FullName ends with a
                // slash), so it is created rather than extracted.
                if (entry.Name.Length == 0) { Directory.CreateDirectory(path); continue; }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                entry.ExtractToFile(path, true);
            }
        string uninstaller = Path.Combine(InstallDir, "Uninstall.exe");
        // Skipped when setup is already running as Uninstall.exe, because File.Copy throws when
        // the source and destination are the same file.
        if (!string.Equals(Application.ExecutablePath, uninstaller, StringComparison.OrdinalIgnoreCase)) File.Copy(Application.ExecutablePath, uninstaller, true);
        Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Shortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs));
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("DisplayName", "Prism"); key.SetValue("DisplayVersion", "1.0.0"); key.SetValue("Publisher", "Prism");
            key.SetValue("DisplayIcon", Path.Combine(InstallDir, "Prism.exe")); key.SetValue("InstallLocation", InstallDir);
            // The path is quoted so spaces in the profile folder do not split the command;
            // NoModify and NoRepair set to 1 tell Windows to offer only removal.
            key.SetValue("UninstallString", '"' + uninstaller + "\" /uninstall"); key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
        }
    }

    static void Shortcut(string folder)
    {
        // WScript.Shell is created late-bound through COM; CreateShortcut returns an object for
        // the .lnk path, and Save writes it, replacing any existing shortcut.
        dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
        dynamic item = shell.CreateShortcut(Path.Combine(folder, "Prism.lnk"));
        item.TargetPath = Path.Combine(InstallDir, "Prism.exe");
        item.WorkingDirectory = InstallDir;
        item.IconLocation = item.TargetPath;
        item.Save();
    }

    static void Uninstall()
    {
        if (MessageBox.Show("卸载 Prism？个人浏览器数据将保留。", "Prism", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try
        {
            // Only these four files are deleted; Uninstall.exe, the install folder and any other
            // payload files are left in place.
            foreach (var name in new[] { "Prism.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll" })
            {
                string file = Path.Combine(InstallDir, name); if (File.Exists(file)) File.Delete(file);
            }
            foreach (var folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Environment.GetFolderPath(Environment.SpecialFolder.Programs) })
            {
                string link = Path.Combine(folder, "Prism.lnk"); if (File.Exists(link)) File.Delete(link);
            }
            // Passing false means a missing key raises no exception.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            MessageBox.Show("Prism 已卸载。", "Prism");
        }
        catch (Exception ex) { MessageBox.Show("请先关闭 Prism 再卸载。\n" + ex.Message); }
    }
}
