/*
 * Installs a desktop client for the current user, either silently from the command line or through
 * a wizard window. Main turns /S-style arguments into a base folder and passes it to
 * Installer.Run. Run settles on a writable folder and extracts the main exe, icon and uninstaller
 * from embedded resources. It then creates shortcuts and writes an Uninstall entry under HKCU. Run
 * reports progress through an optional callback and collects messages in an optional
 * StringBuilder, and the silent path passes null for both. The final folder is saved in HKCU, so a
 * later bare /S reuses it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;
using System.Windows.Forms;

/// <summary>客户端安装程序。直接 双击 / 加 /S 命令行都能跑。</summary>
internal static class Program
{
    public const string AppName = "芽朵酒店管理系统";
    public const string DesktopName = "芽朵酒店PMS";
    public const string Version = "2.0";
    public const string Publisher = "成都芽朵网络科技有限公司";
    public const string SubFolder = "CalviTor";
    public const string Url = "https://www.hotel-vendor.example/";

    [STAThread]
    static int Main(string[] argv)
    {
        // WinForms requires these two calls before any window is created;
        // SetCompatibleTextRenderingDefault throws if a window already exists.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // 命令行参数
        string silentDir = null;
        // The first matching switch ends the scan, and later arguments are ignored. Example:
        // "/S:D:\Apps" and "/S D:\Apps" both give D:\Apps, but "/S /X" falls to the bare-/S case
        // because the next argument starts with '/'.
        for (int i = 0; i < argv.Length; i++)
        {
            string a = argv[i];
            // Length > 3 keeps a lone "/S:" with nothing after it from producing an empty folder.
            // Quotes at either end of the value are stripped.
            if (a.Length > 3 && (a.StartsWith("/S:") || a.StartsWith("-S:")))
                { silentDir = a.Substring(3).Trim('"'); break; }
            if ((a == "/S" || a == "-S") && i + 1 < argv.Length && !argv[i + 1].StartsWith("/"))
                { silentDir = argv[i + 1].Trim('"'); break; }
            // A bare /S with no folder reuses the path saved by the last install, or falls back to
            // %LOCALAPPDATA%\CalviTor.
            if (a == "/S" || a == "-S")
            {
                string last = Installer.LastInstallPath();
                silentDir = string.IsNullOrEmpty(last)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), SubFolder)
                    : last;
                break;
            }
        }

        if (!string.IsNullOrEmpty(silentDir))
        {
            // In silent mode the installer's result code becomes the process exit code, 0 on
            // success; the GUI path always exits with 0.
            return Installer.Run(silentDir, null, null);
        }

        // 弹图形界面
        Application.Run(new Wizard());
        return 0;
    }
}

/// <summary>真正干活的安装器。</summary>
internal static class Installer
{
    /// <summary>
    /// Per-user key that SaveInstallPath writes and LastInstallPath reads back on the next run.
    /// </summary>
    private const string REG_KEY = @"Software\CalviTor";

    /// <summary>解析实际安装目录：用户若已经指向 ...\YaduoHotel 就别再叠一层。</summary>
    public static string ResolveDest(string baseDir)
    {
        // Trailing backslashes are trimmed first so that "D:\CalviTor\" is still recognised and
        // does not become "D:\CalviTor\CalviTor".
        string name = Path.GetFileName(baseDir.TrimEnd('\\'));
        // Example: "D:\Apps" becomes "D:\Apps\CalviTor", while "D:\CalviTor\" is returned as
        // "D:\CalviTor" without appending another level.
        if (string.Equals(name, "CalviTor", StringComparison.OrdinalIgnoreCase))
            return baseDir.TrimEnd('\\');
        return Path.Combine(baseDir, "CalviTor");
    }

    /// <summary>判断路径是否含非 ASCII 字符（中文/日文等）。</summary>
    public static bool IsAsciiPath(string dir)
    {
        // Null or empty counts as ASCII. Any character above 127 makes the whole path non-ASCII.
        if (string.IsNullOrEmpty(dir)) return true;
        foreach (char c in dir)
            if (c > 127) return false;
        return true;
    }

    public static string LastInstallPath()
    {
        try
        {
            // A missing key, a missing value or a non-string value (whose cast throws and is
            // caught) all yield an empty string, which Main reads as "no previous install".
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(REG_KEY))
            {
                if (k == null) return "";
                return (string)k.GetValue("InstallPath") ?? "";
            }
        }
        catch { return ""; }
    }

    public static void SaveInstallPath(string dir)
    {
        try
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(REG_KEY))
            {
                if (k == null) return;
                // Stores the folder plus the installer version and a local timestamp. Null is
                // stored as an empty string, and any registry error is swallowed.
                k.SetValue("InstallPath", dir ?? "");
                k.SetValue("Version", Program.Version);
                k.SetValue("InstalledAt", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }
        catch { }
    }

    public static bool IsInstalled(string dir)
    {
        // Only the presence of the main exe is checked. An invalid path throws and is reported as
        // not installed.
        try { return File.Exists(Path.Combine(dir, "CalviTor.exe")); }
        catch { return false; }
    }

    /// <summary>判断是否指向系统受保护路径（C:\Windows 或 Program Files）。</summary>
    public static bool IsProtectedDir(string dir)
    {
        try
        {
            // Both sides are lowercased, so the prefix match ignores case. An input such as
            // "C:\Program Files\" is normalised to "c:\program files" before comparing.
            string full = (Path.GetFullPath(dir).TrimEnd('\\')).ToLowerInvariant();
            string[] prot = new string[]{
                Environment.GetFolderPath(Environment.SpecialFolder.Windows).ToLowerInvariant(),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles).ToLowerInvariant(),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86).ToLowerInvariant()
            };
            foreach (string p in prot)
            {
                // Special folders that resolve to an empty string are skipped, since an empty
                // prefix would match every path.
                if (p.Length > 0 && full.StartsWith(p)) return true;
            }
            // Bare drive roots count as protected: "D:\" trims to "d:", which has length 2 and
            // ends with ':'.
            if (full.Length <= 3 && full.EndsWith(":")) return true;
            return false;
        }
        catch { return false; }
    }

    /// <summary>最多试写 3 次，任一次成功即可写（防 Defender/索引器短暂占用）。</summary>
    public static bool Writable(string dir, out string err)
    {
        err = "";
        try
        {
            // A folder that cannot even be created fails at once, with no retries.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
        }
        catch (Exception e) { err = "建目录失败 " + e.GetType().Name + ": " + e.Message; return false; }

        for (int i = 0; i < 3; i++)
        {
            // A random probe name avoids clashing with existing files, and CreateNew fails rather
            // than overwrite one.
            string probe = Path.Combine(dir, ".ydw" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp");
            try
            {
                using (FileStream f = new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                { f.WriteByte(0x31); }
                // A failed delete is ignored because the successful write already proved the
                // folder is writable.
                try { File.Delete(probe); } catch {}
                return true;
            }
            catch (Exception e)
            {
                err = "写文件失败 " + e.GetType().Name + ": " + e.Message;
                // err keeps only the latest failure message. The 150 ms pause also runs after the
                // third attempt, so a full failure takes about 450 ms.
                System.Threading.Thread.Sleep(150);
                continue;
            }
        }
        return false;
    }

    /// <summary>执行安装。成功 0，失败非 0。log 由调用方传入用来收集日志。</summary>
    public static int Run(string baseDir, Action<int, string> prog, StringBuilder log)
    {
        // With a no-op callback and a null-checked logger, the rest of Run can call prog and lg
        // unconditionally.
        if (prog == null) prog = delegate(int a, string b) {};
        Action<string> lg = delegate(string s) { if (log != null) log.AppendLine(s); };

        // Fallback folders are used as given, without ResolveDest, since they already end in
        // CalviTor.
        string dest = ResolveDest(baseDir);
        lg("安装位置: " + dest);

        // 写入听劝：尝试 dest → %LOCALAPPDATA% → %TEMP%，找到第一个 OK 的
        prog(5, "创建目录…");
        string err;
        // The candidates are tried in order and the first writable one wins. Only when all three
        // folders fail does Run stop, before anything is extracted.
        if (!Writable(dest, out err))
        {
            lg("所选目录不可写（" + err + "）");
            string[] candidates = new string[]{
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalviTor"),
                Path.Combine(Path.GetTempPath(), "CalviTor")
            };
            bool found = false;
            foreach (string cand in candidates)
            {
                string candErr;
                if (Writable(cand, out candErr)) { lg("改用: " + cand); dest = cand; found = true; break; }
                lg("  " + cand + " 也不可写（" + candErr + "）");
            }
            if (!found)
            {
                lg("没有可写目录。请点「上一步」换一个位置，建议用默认的用户目录。");
                // Result codes: 0 success, 2 no writable folder, 3 main exe resource missing, 4
                // main exe could not be written. Later steps only log their failures.
                return 2;
            }
        }

        // 1) 复制 exe（从嵌入资源流写，避免自身文件锁）
        prog(25, "释放主程序…");
        string destExe = Path.Combine(dest, "CalviTor.exe");
        try
        {
            // 杀掉可能还在运行的旧版
            try
            {
                // Running copies of the client would hold a lock on CalviTor.exe and make the
                // overwrite below fail. Each is killed and given up to 3 seconds to exit, and
                // errors are ignored.
                Process[] ps = Process.GetProcessesByName("CalviTor");
                foreach (Process p in ps)
                {
                    try { p.Kill(); p.WaitForExit(3000); } catch {}
                }
            }
            catch {}

            // The resource name differs from the file name it is written as; the output is always
            // CalviTor.exe.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RentenexClient.exe"))
            {
                if (s == null) { lg("找不到主程序资源"); return 3; }
                // FileMode.Create overwrites an earlier install, and the resource is copied in 80
                // KB chunks.
                using (FileStream f = new FileStream(destExe, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buf = new byte[81920];
                    int r;
                    while ((r = s.Read(buf, 0, buf.Length)) > 0) f.Write(buf, 0, r);
                }
            }
        }
        catch (Exception e)
        {
            lg("释放主程序失败 " + e.GetType().Name + ": " + e.Message);
            lg("可能原因：目标目录没有写权限，或旧版客户端正在运行。");
            lg("建议：关掉正在运行的芽朵客户端，或换一个安装位置。");
            lg("安装位置: " + dest);
            return 4;
        }
        // The logged size lets a reader of the log confirm the exe was fully written.
        lg("主程序: " + new FileInfo(destExe).Length + " 字节");

        // 2) 图标
        prog(45, "释放图标…");
        string destIco = Path.Combine(dest, "app.ico");
        try
        {
            // When copying the icon throws, the shortcuts and the Uninstall entry take their icon
            // from the main exe instead.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("AppIcon.ico"))
            {
                if (s != null)
                {
                    using (FileStream f = new FileStream(destIco, FileMode.Create, FileAccess.Write))
                    {
                        byte[] buf = new byte[81920]; int r;
                        while ((r = s.Read(buf, 0, buf.Length)) > 0) f.Write(buf, 0, r);
                    }
                }
            }
        }
        catch { destIco = destExe; }   // 图标失败就用 exe 自己

        // 3) 快捷方式
        prog(60, "创建快捷方式…");
        try
        {
            // The shell COM object is late-bound, so every member is reached through InvokeMember.
            // One try covers both shortcuts, so a failure on the first also skips the second, but
            // the install continues either way.
            Type shellType = Type.GetTypeFromProgID("WScript.Shell");
            object sh = Activator.CreateInstance(shellType);
            string[] lnks = new string[]{
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Start Menu\Programs\garravo\芽朵酒店管理系统.lnk"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "芽朵酒店PMS.lnk")
            };
            foreach (string lnkPath in lnks)
            {
                // Creates the Start Menu subfolder, which may not exist yet; the desktop folder
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(lnkPath));
                object sc = sh.GetType().InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, sh, new object[]{lnkPath});
                sc.GetType().InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[]{destExe});
                sc.GetType().InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[]{dest});
                sc.GetType().InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[]{"芽朵酒店管理系统"});
                sc.GetType().InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[]{destIco});
                sc.GetType().InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
            }
            lg("快捷方式 OK");
        }
        catch (Exception e) { lg("快捷方式失败: " + e.Message); }

        // 4) 卸载程序（独立 exe，从嵌入资源释放）
        prog(78, "释放卸载程序…");
        // The uninstaller is optional: a missing resource or a write error is logged, and the
        // registry entry still points at this path.
        string destUninstExe = Path.Combine(dest, "uninstall.exe");
        try
        {
            using (Stream s = Assembly.GetExecutingAssembly()
                                     .GetManifestResourceStream("RentenexUninstall.exe"))
            {
                if (s != null)
                {
                    using (FileStream f = new FileStream(destUninstExe, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        byte[] buf = new byte[81920]; int r;
                        while ((r = s.Read(buf, 0, buf.Length)) > 0) f.Write(buf, 0, r);
                    }
                    lg("卸载程序已释放: uninstall.exe");
                }
                else
                {
                    lg("⚠ 找不到卸载程序资源");
                }
            }

            // 清掉旧版 .cmd 残留（如果有）
            try { File.Delete(Path.Combine(dest, "uninstall.cmd")); } catch {}
        }
        catch (Exception e) { lg("释放卸载程序失败: " + e.Message); }

        prog(82, "写入卸载信息…");
        try
        {
            // Writing under HKCU lets Windows list the app in its installed-programs view without
            // admin rights.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RentenexJiudian"))
            {
                k.SetValue("DisplayName", Program.AppName);
                k.SetValue("DisplayVersion", Program.Version);
                k.SetValue("Publisher", Program.Publisher);
                k.SetValue("InstallLocation", dest);
                k.SetValue("DisplayIcon", destIco);
                // The paths are quoted so that install folders containing spaces still launch. The
                // quiet variant adds /S.
                k.SetValue("UninstallString", "\"" + destUninstExe + "\"");
                k.SetValue("QuietUninstallString", "\"" + destUninstExe + "\" /S");
                k.SetValue("URLInfoAbout", Program.Url);
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
            lg("卸载信息 OK");
        }
        catch (Exception e) { lg("卸载信息失败: " + e.Message); }

        // 5) 刷一下图标缓存
        prog(92, "刷新图标缓存…");
        try { Native.SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero); } catch {}

        // 6) 写一份注册表 InstallPath，便于下次点给默认值
        prog(100, "完成");
        // These are set only when Run reaches the end, so they stay empty after any early failure
        // return.
        LastDest = dest;
        LastExe = destExe;

        // Saving the folder last means a bare /S on the next run defaults to the folder actually
        // used, including a fallback folder.
        SaveInstallPath(dest);

        return 0;
    }

    public static string LastDest = "";
    public static string LastExe = "";
}
