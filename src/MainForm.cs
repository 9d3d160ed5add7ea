/*
 * Builds a fixed-size dialog from the parsed Options and lets the user adjust them. When the main
 * button is pressed, OnStart copies the controls back into the same Options object and disables
 * the inputs. It then runs Installer.Run or Installer.Uninstall on a background thread, passing a
 * progress callback. That callback and the final Finish call are posted back to the UI thread with
 * BeginInvoke, so no control is touched from the worker.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace iNotesHelperSetup
{
    /// <summary>
    /// The installer's window: install, with the command-line switches as presets, or uninstall
    /// with /uninstall. The work runs off the UI thread because Run and Uninstall first wait for a
    /// running copy to exit.
    /// </summary>
    sealed class MainForm : Form
    {
        /// <summary>
        /// One Options instance, filled from the command line and overwritten by OnStart just
        /// before the worker thread reads it.
        /// </summary>
        readonly Options opt;
        readonly TextBox dirBox = new TextBox();
        readonly CheckBox desktopBox = new CheckBox { Text = "创建桌面快捷方式" };
        readonly CheckBox startupBox = new CheckBox { Text = "开机自动启动" };
        readonly CheckBox registryBox = new CheckBox { Text = "在「应用和功能」里登记卸载项" };
        readonly CheckBox runBox = new CheckBox { Text = "安装完成后启动 iNotesHelper" };
        readonly CheckBox purgeBox = new CheckBox { Text = "同时删除用户配置（端口、令牌、字段名等）" };
        readonly ProgressBar bar = new ProgressBar();
        readonly Label status = new Label();
        readonly Button okButton = new Button();

        public MainForm(Options opt)
        {
            this.opt = opt;
            Text = "iNotesHelper 安装器";
            ClientSize = new Size(480, 290);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            // 目录：安装时可改，卸载时只显示
            Controls.Add(new Label { Text = opt.Uninstall ? "将从以下目录卸载：" : "安装到：", Location = new Point(16, 16), AutoSize = true });
            dirBox.Text = opt.Dir;
            // Installing narrows the box to 360 so the browse button at x=384 fits beside it.
            // Uninstalling uses the full 448 because that button is never added.
            dirBox.SetBounds(16, 40, opt.Uninstall ? 448 : 360, 24);
            dirBox.ReadOnly = opt.Uninstall;
            Controls.Add(dirBox);

            // Boxes not shown still keep the preset values set below, so OnStart writes those
            // presets back unchanged.
            var boxes = opt.Uninstall ? new[] { purgeBox } : new[] { desktopBox, startupBox, registryBox, runBox };
            desktopBox.Checked = opt.Desktop;
            startupBox.Checked = opt.Startup;
            registryBox.Checked = opt.Registry;
            runBox.Checked = opt.RunAfter;
            // The box asks about deleting the config, so it is the inverse of KeepConfig.
            purgeBox.Checked = !opt.KeepConfig;
            for (int i = 0; i < boxes.Length; i++)
            {
                // Rows are 26 px apart from y=78. Four install boxes sit at 78, 104, 130 and 156,
                // and the last ends at 180, above the bar at 188.
                boxes[i].SetBounds(16, 78 + 26 * i, 448, 24);
                Controls.Add(boxes[i]);
            }

            if (!opt.Uninstall)
            {
                var browse = new Button { Text = "浏览…" };
                browse.SetBounds(384, 39, 80, 26);
                browse.Click += (s, e) =>
                {
                    using (var dlg = new FolderBrowserDialog { SelectedPath = dirBox.Text })
                        if (dlg.ShowDialog(this) == DialogResult.OK) dirBox.Text = dlg.SelectedPath;
                };
                Controls.Add(browse);
            }

            bar.SetBounds(16, 188, 448, 20);
            status.SetBounds(16, 214, 448, 36);
            okButton.Text = opt.Uninstall ? "卸载" : "安装";
            okButton.SetBounds(288, 254, 84, 28);
            okButton.Click += OnStart;
            var cancel = new Button { Text = "取消" };
            cancel.SetBounds(380, 254, 84, 28);
            cancel.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { bar, status, okButton, cancel });
            AcceptButton = okButton;
        }

        void OnStart(object sender, EventArgs e)
        {
            // 界面上的选择写回 opt；目录留空时保留原值，与 /dir 留空一致
            if (!string.IsNullOrWhiteSpace(dirBox.Text)) opt.Dir = dirBox.Text.Trim();
            opt.Desktop = desktopBox.Checked;
            opt.Startup = startupBox.Checked;
            opt.Registry = registryBox.Checked;
            opt.RunAfter = runBox.Checked;
            opt.KeepConfig = !purgeBox.Checked;

            // Disables every control except the bar and status, including cancel and browse, so a
            // second start or a mid-run close cannot happen.
            foreach (Control c in Controls)
                if (c != bar && c != status) c.Enabled = false;

            // Called from the worker, so it is marshalled with BeginInvoke. p is clamped because
            // ProgressBar.Value rejects values outside 0..100: 120 becomes 100 and -5 becomes 0.
            Action<int, string> progress = (p, m) => BeginInvoke((Action)(() => { bar.Value = Math.Max(0, Math.Min(100, p)); status.Text = m; }));
            // A background thread does not keep the process alive on its own.
            new Thread(() =>
            {
                var r = opt.Uninstall ? Installer.Uninstall(opt, progress) : Installer.Run(opt, progress);
                BeginInvoke((Action)(() => Finish(r)));
            }) { IsBackground = true }.Start();
        }

        void Finish(Installer.Result r)
        {
            // 完成后主按钮改为「关闭」
            status.Text = r.Message;
            okButton.Text = "关闭";
            // Detaching OnStart makes the next click close the window instead of starting the job
            // again.
            okButton.Click -= OnStart;
            okButton.Click += (s, e) => Close();
            okButton.Enabled = true;
        }
    }
}
