/*
 * Drives the installer end to end on Linux, both in this process through its entry point and
 * through the wizard's private controls. It checks the folders the installer picks, the files and
 * registry values it writes, and the client it starts. The constructor clears the per-user
 * registry keys and both default install folders. It also gives each test its own temporary root,
 * which Dispose removes after killing any process still running from it. Silent runs go through
 * Main with /S-style switches. Wizard runs go through LocationPage and Field, and one case starts
 * a separate runtime process so that changed environment variables take effect.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InstallerTests : IDisposable
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RentenexJiudian";
    /// <summary>
    /// The folder a bare /S installs into, and the first fallback. The constructor deletes it
    /// whether it is a file or a folder.
    /// </summary>
    private static readonly string Default = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalviTor");
    /// <summary>
    /// Unique to each test instance, since xUnit builds a new instance for every test. Running and
    /// Dispose find processes by this path.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "t" + Guid.NewGuid().ToString("N"));

    public InstallerTests()
    {
        // Each test starts as on a machine that never ran the installer.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\CalviTor", false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        foreach (string d in new[] { Default, Path.Combine(Path.GetTempPath(), "CalviTor") })
        {
            // A file may sit here because UnwritableFolderFallsBackInOrderThenFails writes one at
            // Default to block that folder, and Directory.Delete would not remove a file.
            if (File.Exists(d)) File.Delete(d);
            if (Directory.Exists(d)) Directory.Delete(d, true);
        }
        Directory.CreateDirectory(root);
    }

    public void Dispose()
    {
        // Kills clients the wizard started from under root before their folder tree is deleted.
        foreach (int pid in Running(root)) Process.GetProcessById(pid).Kill();
        Directory.Delete(root, true);
    }

    private static int Main(params string[] argv)
    {
        // Runs the installer's entry point in this process with argv and returns its exit code, so
        // the working directory and remembered folder are shared with the test.
        return (int)typeof(Installer).Assembly.EntryPoint.Invoke(null, new object[] { argv });
    }

    // Processes whose command line names a path under dir, such as a client the wizard started.
    private static int[] Running(string dir)
    {
        // Each all-digit entry under /proc is a process id. Its cmdline file holds the process
        // arguments, so the substring test finds dir inside any argument, including any longer
        // path that begins with dir.
        return Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Where(n =>
        {
            // A process can exit or refuse reading between the listing and the read. Such entries
            // count as not matching.
            try { return File.ReadAllText("/proc/" + n + "/cmdline").Contains(dir); } catch { return false; }
        }).Select(int.Parse).ToArray();
    }

    private static T Field<T>(Wizard w, string name)
    {
        // Reads a private instance field by name. If the field is renamed, GetField returns null
        // and this line throws.
        return (T)typeof(Wizard).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w);
    }

    // A shown wizard, moved on from its welcome page by its own 下一步 button.
    private static Wizard LocationPage(out Button next)
    {
        Wizard w = new Wizard();
        w.Show();
        next = Field<Button>(w, "btnNext");
        // Clicking 下一步 on the welcome page shows the location page, where the tests fill in
        // txtPath.
        next.PerformClick();
        return w;
    }

    [Fact]
    public void SilentFormsInstallIntoTheirFolder()
    {
        Assert.Equal(0, Main("/S"));
        Assert.True(File.Exists(Path.Combine(Default, "CalviTor.exe")));

        string dest = Path.Combine(root, "a", "CalviTor");
        Directory.CreateDirectory(dest);
        File.WriteAllText(Path.Combine(dest, "uninstall.cmd"), "");
        // The quoted value after /S: is a parent folder. CalviTor is appended to it, and the old
        // uninstall.cmd there is removed.
        Assert.Equal(0, Main("/S:\"" + Path.Combine(root, "a") + "\""));
        foreach (string f in new[] { "CalviTor.exe", "app.ico", "uninstall.exe" })
            Assert.True(File.Exists(Path.Combine(dest, f)), f);
        Assert.False(File.Exists(Path.Combine(dest, "uninstall.cmd")));

        // A folder already named CalviTor is used as it is, and a bare /S goes back to it. The folder
        // is relative, since a value starting with "/" is taken for the next switch.
        string named = Path.Combine(root, "CalviTor");
        string cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = root;
        // -S takes its folder from the next argument. Relative to root, that folder resolves to
        // named.
        Assert.Equal(0, Main("-S", "CalviTor"));
        File.Delete(Path.Combine(named, "CalviTor.exe"));
        // The deleted exe comes back, which shows that a bare /S reused the remembered folder
        // instead of Default.
        Assert.Equal(0, Main("/S"));
        Environment.CurrentDirectory = cwd;
        Assert.True(File.Exists(Path.Combine(named, "CalviTor.exe")));
        Assert.False(Directory.Exists(Path.Combine(named, "CalviTor")));
    }

    [Fact]
    public void UnwritableFolderFallsBackInOrderThenFails()
    {
        // /proc refuses new folders, so the first fallback, Default, is used and remembered.
        Assert.Equal(0, Main("/S:/proc/calvitor"));
        Assert.True(File.Exists(Path.Combine(Default, "CalviTor.exe")));
        Assert.Equal(Default, Installer.LastInstallPath());

        // A file where the LocalApplicationData folder would go leaves only Temp.
        Directory.Delete(Default, true);
        File.WriteAllText(Default, "");
        string temp = Path.Combine(Path.GetTempPath(), "CalviTor");
        Assert.Equal(0, Main("/S:/proc/calvitor"));
        Assert.True(File.Exists(Path.Combine(temp, "CalviTor.exe")));
        Assert.Equal(temp, Installer.LastInstallPath());

        // Temp is read once a process, so the last fallback fails in a run of its own.
        ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + typeof(Installer).Assembly.Location + "\" /S:/proc/calvitor") { UseShellExecute = false };
        // On Linux the runtime takes LocalApplicationData from XDG_DATA_HOME and the temp path
        // from TMPDIR, so both fallbacks also point into /proc.
        psi.EnvironmentVariables["XDG_DATA_HOME"] = "/proc/calvitor";
        psi.EnvironmentVariables["TMPDIR"] = "/proc/calvitor";
        using (Process p = Process.Start(psi))
        {
            p.WaitForExit();
            // The installer exits with 2 when none of its candidate folders can be written.
            Assert.Equal(2, p.ExitCode);
        }
    }

    [Fact]
    public void InstallRegistersUninstallEntryAndRemembersFolder()
    {
        string dest = Path.Combine(root, "with space", "CalviTor");
        // The value is unquoted and contains a space. It is still one argument because it is
        // passed as a single array element.
        Assert.Equal(0, Main("/S:" + Path.Combine(root, "with space")));
        string uninstaller = "\"" + Path.Combine(dest, "uninstall.exe") + "\"";
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
        {
            Assert.Equal(Program.AppName, k.GetValue("DisplayName"));
            Assert.Equal(dest, k.GetValue("InstallLocation"));
            Assert.Equal(Path.Combine(dest, "app.ico"), k.GetValue("DisplayIcon"));
            // The path is quoted so the space in its folder does not split it.
            Assert.Equal(uninstaller, k.GetValue("UninstallString"));
            Assert.Equal(uninstaller + " /S", k.GetValue("QuietUninstallString"));
            // NoModify is stored as a number, not a string.
            Assert.Equal(1, k.GetValue("NoModify"));
        }
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\CalviTor"))
        {
            Assert.Equal(dest, k.GetValue("InstallPath"));
            Assert.Equal(Program.Version, k.GetValue("Version"));
            Assert.NotNull(k.GetValue("InstalledAt"));
        }
    }

    [Fact]
    public void WizardInstallsThenStartsTheClient()
    {
        string dest = Path.Combine(root, "CalviTor");
        Button next;
        using (Wizard w = LocationPage(out next))
        {
            Field<TextBox>(w, "txtPath").Text = root;
            // With root as the parent folder, the install lands in root/CalviTor and the wizard
            // moves to its last page.
            next.PerformClick();
            Assert.Equal("安装完成", Field<Panel[]>(w, "pages")[2].Controls["title"].Text);
            Assert.Contains("安装位置: " + dest, Field<TextBox>(w, "txtLog").Text);
            Assert.Equal("完成", next.Text);
            // 完成 closes the wizard and, with chkRun left at its default, starts the installed
            // client.
            next.PerformClick();
            Assert.True(w.IsDisposed);
        }
        string exe = Path.Combine(dest, "CalviTor.exe");
        // Polls up to 50 times at 100 ms, about five seconds in all, for the client process to
        // appear.
        for (int i = 0; i < 50 && Running(exe).Length == 0; i++) System.Threading.Thread.Sleep(100);
        Assert.NotEmpty(Running(exe));
    }

    [Fact]
    public void CloseAfterFailedInstallStartsNothing()
    {
        // An earlier install leaves a client that 关闭 must not start; a folder where the new client
        // goes makes writing it fail.
        Assert.Equal(0, Main("/S:" + Path.Combine(root, "earlier")));
        string dest = Path.Combine(root, "CalviTor");
        // A folder named CalviTor.exe makes writing the client file fail.
        Directory.CreateDirectory(Path.Combine(dest, "CalviTor.exe"));
        Button next;
        using (Wizard w = LocationPage(out next))
        {
            // dest already ends in CalviTor, so it is used as it is, not nested.
            Field<TextBox>(w, "txtPath").Text = dest;
            next.PerformClick();
            Assert.Equal("安装失败（错误码 4）", Field<Label>(w, "lblStatus").Text);
            Assert.Equal("关闭", next.Text);
            next.PerformClick();
            Assert.True(w.IsDisposed);
        }
        // Waits a second so that a late-starting client would be seen. Running(root) covers both
        // the earlier install and the failed one.
        System.Threading.Thread.Sleep(1000);
        Assert.Empty(Running(root));
    }

    [Fact]
    public void LocationPageHintsAtEarlierInstalls()
    {
        string last = Path.Combine(root, "CalviTor");
        Assert.Equal(0, Main("/S:" + last));
        Button next;
        using (Wizard w = LocationPage(out next))
        {
            TextBox path = Field<TextBox>(w, "txtPath");
            // The location page's third control holds the hint about earlier installs.
            Control state = Field<Panel[]>(w, "pages")[1].Controls[2];
            Assert.Equal(last, path.Text);
            Assert.StartsWith("✔ 检测到已安装", state.Text);
            // The hint updates on each text change, with no click needed.
            path.Text = Path.Combine(root, "other");
            Assert.StartsWith("⚠ 另一个目录已有安装（" + last + "）", state.Text);
            // Text that is only whitespace counts as empty, and 下一步 replaces it with Default.
            path.Text = " ";
            // Unchecked so that this install starts no client.
            Field<CheckBox>(w, "chkRun").Checked = false;
            next.PerformClick();
            Assert.Equal(Default, path.Text);
            Assert.True(File.Exists(Path.Combine(Default, "CalviTor.exe")));
        }
    }
}
