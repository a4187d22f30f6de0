using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// HOME points at a fresh folder for the whole test process, so these paths are Setup's own.
public class SetupTests
{
    static readonly string Home = Environment.GetEnvironmentVariable("HOME");
    static readonly string Programs = Path.Combine(Home, ".local", "share", "Programs");
    static readonly string InstallDir = Path.Combine(Programs, "Prism");
    static readonly string PrismExe = Path.Combine(InstallDir, "Prism.exe");
    static readonly string DesktopLink = Path.Combine(Home, "Desktop", "Prism.lnk");
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Prism";

    public SetupTests()
    {
        // Under Mono the Start-menu shortcut lands in the current folder.
        Directory.SetCurrentDirectory(Home);
        if (Directory.Exists(Programs)) Directory.Delete(Programs, true);
        File.Delete(DesktopLink); File.Delete("Prism.lnk");
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
    }

    // Starts Setup.exe's Main with args, then a tick at a time takes the next step: a string clicks
    // the button of that text in an open form, an Action runs. With no step left, the forms close.
    // Returns, for each click and the close, the texts of that form and its controls.
    static List<string> Run(string[] args, params object[] steps)
    {
        var seen = new List<string>();
        var queue = new Queue<object>(steps);
        var timer = new Timer { Interval = 300 };
        timer.Tick += (s, e) => {
            var next = queue.Count > 0 ? queue.Peek() : null;
            if (next is Action) { queue.Dequeue(); ((Action)next)(); return; }
            foreach (Form form in Application.OpenForms)
            {
                var controls = form.Controls.Cast<Control>();
                var button = controls.OfType<Button>().FirstOrDefault(b => b.Text == (string)next);
                if (button == null && next != null) continue;
                seen.Add(string.Join("|", new[] { form.Text }.Concat(controls.Select(c => c.Text))));
                if (button == null) form.Close(); else { queue.Dequeue(); button.PerformClick(); }
                return;
            }
        };
        timer.Start();
        Assembly.Load("Setup").EntryPoint.Invoke(null, new object[] { args });
        timer.Stop();
        return seen;
    }

    [Fact]
    public void InstallExtractsPayloadAndRegistersUninstaller()
    {
        var seen = Run(new string[0], "安装 Prism");
        Assert.Equal("安装 Prism|Prism|安装完成。已创建桌面与开始菜单快捷方式。|打开 Prism", seen.Last());
        Assert.True(File.Exists(PrismExe));
        Assert.True(File.Exists(Path.Combine(InstallDir, "Uninstall.exe")));
        Assert.Contains("TargetPath=" + PrismExe, File.ReadAllText(DesktopLink));
        using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal("Prism", key.GetValue("DisplayName"));
            Assert.Equal('"' + Path.Combine(InstallDir, "Uninstall.exe") + "\" /uninstall", key.GetValue("UninstallString"));
        }
    }

    [Fact]
    public void OpenStartsPrismAndClosesSetup()
    {
        var seen = Run(new string[0], "安装 Prism", "打开 Prism");
        Assert.Equal(2, seen.Count);
        var prism = Process.GetProcesses().Where(p => File.Exists("/proc/" + p.Id + "/cmdline") && File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(PrismExe)).ToList();
        Assert.NotEmpty(prism);
        prism.ForEach(p => p.Kill());
    }

    [Fact]
    public void FailedInstallOffersRetry()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Programs));
        File.WriteAllText(Programs, "");
        bool registered = true;
        var seen = Run(new string[0], "安装 Prism", (Action)(() => { registered = Registry.CurrentUser.OpenSubKey(UninstallKey) != null; File.Delete(Programs); }), "重试安装");
        Assert.StartsWith("安装 Prism|Prism|安装未完成：", seen[1]);
        Assert.EndsWith("|重试安装", seen[1]);
        Assert.False(registered);
        Assert.EndsWith("|打开 Prism", seen.Last());
    }

    [Fact]
    public void UninstallYesRemovesPrism()
    {
        Run(new string[0], "安装 Prism");
        // The question and the closing note both bear the caption Prism; the error note has none.
        Assert.Equal(new[] { "Prism|Yes|No", "Prism|OK" }, Run(new[] { "/uninstall" }, "Yes", "OK"));
        Assert.False(File.Exists(PrismExe));
        Assert.False(File.Exists(DesktopLink));
        Assert.False(File.Exists("Prism.lnk"));
        Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }

    [Fact]
    public void UninstallNoKeepsPrism()
    {
        Run(new string[0], "安装 Prism");
        Assert.Equal(new[] { "Prism|Yes|No" }, Run(new[] { "/uninstall" }, "No"));
        Assert.True(File.Exists(PrismExe));
        Assert.True(File.Exists(DesktopLink));
        Assert.True(File.Exists("Prism.lnk"));
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(UninstallKey));
    }
}
