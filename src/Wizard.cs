/*
 * A three-page Windows Forms setup wizard: a welcome page, a page for choosing the install folder,
 * and a progress page that runs the install. The pages are panels built once in the constructor.
 * Go swaps them into the form and sets the Back and Next buttons for the current step. Next drives
 * the flow, and from the folder page it calls DoInstall, which runs Installer.Run on the UI thread
 * with a progress callback and a log buffer. The Cancel handler, Go and Next all treat the
 * progress bar reaching 100 as a finished install.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

internal class Wizard : Form {
    private Button btnBack, btnNext, btnCancel;
    private TextBox txtPath;
    private ProgressBar bar;
    private Label lblStatus;
    private TextBox txtLog;
    private CheckBox chkRun, chkVisit;
    /// <summary>
    /// Indexed by step, 0 to 2; each slot is filled by its BuildPage method.
    /// </summary>
    private Panel[] pages = new Panel[3];
    /// <summary>
    /// Index of the page on screen; only Go assigns it.
    /// </summary>
    private int step = 0;
    /// <summary>
    /// Cleared before each run and handed to Installer.Run; its text reaches txtLog only after Run
    /// returns.
    /// </summary>
    private StringBuilder logBuf = new StringBuilder();

    public Wizard() {
        Text = "禾岚酒店管理系统 2.0 安装向导";
        ClientSize = new Size(600, 420);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; BackColor = Color.White;
        // Reuses the icon embedded in the running executable; if extraction fails, the form keeps
        // its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        Panel nav = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = Color.FromArgb(248, 250, 249) };
        btnCancel = new Button { Text = "取消", Size = new Size(90, 34), Location = new Point(494, 11), FlatStyle = FlatStyle.System };
        btnNext   = new Button { Text = "下一步", Size = new Size(96, 34), Location = new Point(390, 11), FlatStyle = FlatStyle.System };
        btnBack   = new Button { Text = "上一步", Size = new Size(90, 34), Location = new Point(292, 11), FlatStyle = FlatStyle.System, Enabled = false };
        nav.Controls.AddRange(new Control[] { btnCancel, btnNext, btnBack });
        Controls.Add(nav);
        // Closes without asking only once step 2 shows a full bar; in every other case it asks
        // Yes/No first. Because the progress callback pumps messages, this can also fire while the
        // install is still running.
        btnCancel.Click += (s, e) => { if (step == 2 && bar.Value >= 100) Close(); else { if (MessageBox.Show("确定要取消安装吗？", "取消", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes) Close(); } };
        btnNext.Click += (s, e) => Next();
        // The guard only covers step 0; Go also disables Back on step 0 and on step 2.
        btnBack.Click += (s, e) => { if (step > 0) Go(step - 1); };

        // All pages must exist before Go(0), since Go adds pages[s] and reads bar, which is only
        // created in BuildPage2.
        BuildPage0(); BuildPage1(); BuildPage2();
        Go(0);
    }

    private void BuildPage0() {
        Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        p.Controls.Add(new Label { Text = "欢迎使用 禾岚酒店管理系统", Font = new Font("Microsoft YaHei", 16f, FontStyle.Bold), Location = new Point(36, 42), AutoSize = true });
        p.Controls.Add(new Label { Text = "版本 2.0", Font = new Font("Microsoft YaHei", 9.5f), ForeColor = Color.Gray, Location = new Point(40, 88), AutoSize = true });
        LinkLabel lnk = new LinkLabel { Text = "禾岚官网：https://www.helan-hotel.example", Font = new Font("Microsoft YaHei", 9.5f), LinkColor = Color.FromArgb(5, 150, 105), ActiveLinkColor = Color.FromArgb(4, 120, 87), VisitedLinkColor = Color.FromArgb(5, 150, 105), Location = new Point(40, 112), AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline };
        // Opens through the shell so the default browser handles the address; any failure is
        // swallowed.
        lnk.LinkClicked += (s, e) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.helan-hotel.example/") { UseShellExecute = true }); } catch { } };
        p.Controls.Add(lnk);
        p.Controls.Add(new Label { Text = "安装向导将引导你完成安装。\n\n· 程序会装到你所选目录下的 CalviTor 文件夹里\n· 默认位置在用户目录下，不需要管理员权限\n· 安装完成后会在桌面和开始菜单创建图标\n\n点击「下一步」继续。",
            Font = new Font("Microsoft YaHei", 10f), Location = new Point(40, 152), Size = new Size(510, 190) });
        pages[0] = p;
    }

    private void BuildPage1() {
        Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        p.Controls.Add(new Label { Text = "选择安装位置", Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold), Location = new Point(36, 34), AutoSize = true });
        p.Controls.Add(new Label { Text = "程序会安装到下面这个目录下的 CalviTor 文件夹里：", Font = new Font("Microsoft YaHei", 9.5f), ForeColor = Color.Gray, Location = new Point(38, 76), AutoSize = true });
        string lastInst = Installer.LastInstallPath();
        // The folder installed to last time wins over the per-user default of
        // LocalApplicationData\CalviTor, so an upgrade lands in the same place.
        string d = string.IsNullOrEmpty(lastInst) ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalviTor") : lastInst;
        txtPath = new TextBox { Text = d, Location = new Point(38, 108), Size = new Size(430, 28), Font = new Font("Microsoft YaHei", 9.5f) };
        // Set here because the TextChanged handler is attached later and does not run for this
        // initial Text.
        Label lblState = new Label { Text = Installer.IsInstalled(d) ? "✔ 检测到已安装，将直接覆盖升级（保留登录数据，不用先卸载）" : "", Font = new Font("Microsoft YaHei", 9f), ForeColor = Color.FromArgb(5, 150, 105), Location = new Point(38, 142), Size = new Size(540, 22) };
        p.Controls.Add(lblState);
        Button btnBrowse = new Button { Text = "浏览…", Location = new Point(476, 107), Size = new Size(80, 30), FlatStyle = FlatStyle.System };
        // The picked folder goes through Installer.ResolveDest before being shown. A protected
        // result only triggers a warning and stays in the box; Next checks it again before
        // installing.
        btnBrowse.Click += (s, e) => { using (FolderBrowserDialog fbd = new FolderBrowserDialog()) { fbd.Description = "选择安装位置（程序会在该目录下新建 CalviTor 文件夹）"; fbd.SelectedPath = txtPath.Text; fbd.ShowNewFolderButton = true; if (fbd.ShowDialog() == DialogResult.OK) { string chosen = Installer.ResolveDest(fbd.SelectedPath); txtPath.Text = chosen; if (Installer.IsProtectedDir(chosen)) { MessageBox.Show(this, "「" + chosen + "」是系统目录，普通安装会写不进去。\n请换一个自己的目录，例如 D:\\Apps 或默认位置。", "这个位置不行", MessageBoxButtons.OK, MessageBoxIcon.Exclamation); } } } };
        p.Controls.Add(txtPath); p.Controls.Add(btnBrowse);
        // 选择新路径时，实时提示：该处是否已有旧版（提前感知，安装会原地覆盖保留数据）。
        txtPath.TextChanged += (s, e) => { try { string np = (txtPath.Text ?? "").Trim(); if (Installer.IsInstalled(np)) { lblState.Text = "✔ 检测到已安装，将直接覆盖升级（保留登录数据，不用先卸载）"; lblState.ForeColor = Color.FromArgb(5, 150, 105); } else { string li = Installer.LastInstallPath(); if (li.Length > 0 && !string.Equals(li, np, StringComparison.OrdinalIgnoreCase) && Installer.IsInstalled(li)) { lblState.Text = "⚠ 另一个目录已有安装（" + li + "），这里会再装一份"; lblState.ForeColor = Color.FromArgb(180, 83, 9); } else { lblState.Text = ""; } } } catch { } };
        // Static hint text; the page panel is stored in pages[1] next.
        p.Controls.Add(new Label { Text = "提示：普通使用建议保留默认位置。\n想装到其他盘，点「浏览」选择即可。", Font = new Font("Microsoft YaHei", 9f), ForeColor = Color.FromArgb(120, 128, 138), Location = new Point(38, 176), Size = new Size(540, 56) });
        pages[1] = p;
    }

    private void BuildPage2() {
        Panel p = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        p.Controls.Add(new Label { Text = "正在安装", Font = new Font("Microsoft YaHei", 14f, FontStyle.Bold), Location = new Point(36, 30), AutoSize = true, Name = "title" });
        bar = new ProgressBar { Location = new Point(38, 82), Size = new Size(518, 22), Minimum = 0, Maximum = 100 };
        lblStatus = new Label { Text = "准备中…", Location = new Point(38, 112), AutoSize = true, Font = new Font("Microsoft YaHei", 9.5f) };
        txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(38, 142), Size = new Size(518, 132), Font = new Font("Consolas", 8.5f), BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(250, 250, 250) };
        chkRun = new CheckBox { Text = "安装完成后立即运行 禾岚酒店管理系统", Location = new Point(38, 286), AutoSize = true, Checked = true, Font = new Font("Microsoft YaHei", 9.5f) };
        chkVisit = new CheckBox { Text = "访问禾岚官网  https://www.helan-hotel.example/", Location = new Point(38, 316), AutoSize = true, Checked = false, Font = new Font("Microsoft YaHei", 9.5f) };
        p.Controls.Add(bar); p.Controls.Add(lblStatus); p.Controls.Add(txtLog); p.Controls.Add(chkRun); p.Controls.Add(chkVisit);
        pages[2] = p;
    }

    /// <summary>
    /// Any page already in the form is removed first, so at most one page panel is present.
    /// BringToFront makes the Fill-docked panel dock last, so it takes only the space above the
    /// bottom nav bar.
    /// </summary>
    private void Go(int s) {
        step = s;
        foreach (Panel pn in pages) if (pn != null && pn.Parent != null) Controls.Remove(pn);
        Controls.Add(pages[s]); pages[s].BringToFront();
        // Back is enabled only on page 1; there is no going back from the progress page.
        btnBack.Enabled = (s > 0 && s < 2);
        // On step 2 the button reads as finished and is enabled only when the bar is full;
        // otherwise it stays disabled while installing.
        if (s == 0) { btnNext.Text = "下一步"; btnNext.Enabled = true; }
        else if (s == 1) { btnNext.Text = "安装"; btnNext.Enabled = true; }
        else { btnNext.Text = (bar.Value >= 100) ? "完成" : "安装中…"; btnNext.Enabled = (bar.Value >= 100); }
    }

    private void Next() {
        if (step == 0) Go(1);
        else if (step == 1) {
            string chosen = (txtPath.Text ?? "").Trim();
            // Same default folder as the one BuildPage1 proposes.
            string def = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalviTor");
            // A blank entry falls back to the default before the protected-folder check.
            if (chosen.Length == 0) { txtPath.Text = def; chosen = def; }
            // For a protected folder the box is reset to the default and the wizard stays on page
            // 1, so the user must press Install again.
            if (Installer.IsProtectedDir(chosen)) {
                MessageBox.Show(this, "「" + chosen + "」需要管理员权限，普通安装会写不进去。\n\n已自动改回默认位置：\n" + def + "\n\n（这个程序本来就装在用户目录，不需要管理员权限。）", "请换一个安装位置", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                txtPath.Text = def;
            } else { Go(2); DoInstall(); }
        }
        else if (step == 2) {
            // After a failed install the bar stops short of 100 and 关闭 only closes: no client was
            // written to start.
            if (bar.Value >= 100) {
                // Starts Installer.LastExe with Installer.LastDest as the working directory; a
                // failed launch is ignored.
                if (chkRun.Checked) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Installer.LastExe) { WorkingDirectory = Installer.LastDest, UseShellExecute = true }); } catch { } }
                if (chkVisit.Checked) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://www.helan-hotel.example/") { UseShellExecute = true }); } catch { } }
            }
            // On step 2, Next always ends the wizard, whatever the outcome.
            Close();
        }
    }

    /// <summary>
    /// Installer.Run blocks here. The window stays responsive only through the DoEvents calls
    /// inside the progress callback.
    /// </summary>
    private void DoInstall() {
        // Trailing backslashes are stripped, so "D:\Apps\" becomes "D:\Apps".
        string dest = txtPath.Text.Trim().TrimEnd('\\');
        // If the box held only spaces or backslashes, LocalApplicationData itself is passed on.
        if (dest.Length == 0) dest = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        btnCancel.Enabled = true;
        Application.DoEvents();
        logBuf.Clear();
        // The percentage is clamped because ProgressBar rejects values outside 0–100; for example,
        // 120 becomes 100 and -5 becomes 0.
        int code = Installer.Run(dest, (pct, txt) => { bar.Value = Math.Max(0, Math.Min(100, pct)); lblStatus.Text = txt; Application.DoEvents(); }, logBuf);
        txtLog.Text = logBuf.ToString();
        // The location is saved only on success with a non-empty LastDest, so a failed run leaves
        // the previous path in place.
        if (code == 0 && !string.IsNullOrEmpty(Installer.LastDest)) Installer.SaveInstallPath(Installer.LastDest);  // 记住本次安装位置（升级走这条路）
        lblStatus.Text = code == 0 ? "安装完成" : "安装失败（错误码 " + code + "）";
        ((Label)pages[2].Controls["title"]).Text = code == 0 ? "安装完成" : "安装失败";
        // The button is re-enabled after Run returns, whatever the result. On failure it is
        // relabelled, and Next then closes without launching anything, because the bar never
        // reached 100.
        btnNext.Text = "完成"; btnNext.Enabled = true;
        if (code != 0) { btnNext.Text = "关闭"; }
    }
}

/// <summary>
/// A P/Invoke declaration of the shell32 function that tells the shell its items have changed.
/// </summary>
internal static class Native {
    [System.Runtime.InteropServices.DllImport("shell32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
    public static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);
}
