/*
 * Entry point of the setup program. It parses the switches and handles help first. Silent mode
 * then runs install or uninstall without any window and returns an exit code; otherwise the form
 * opens with the parsed options.
 */
using System;
using System.Windows.Forms;

namespace iNotesHelperSetup
{
    static class Program
    {
        /// <summary>
        /// Windows Forms and its dialogs need a single-threaded apartment.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            var opt = Options.Parse(args);

            if (opt.Help)
            {
                MessageBox.Show(Options.HelpText, "iNotesHelper 安装器", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 0;
            }

            if (opt.Silent)
            {
                Options.Log("静默模式启动，参数：" + string.Join(" ", args));
                var r = opt.Uninstall ? Installer.Uninstall(opt) : Installer.Run(opt);
                Options.Log((r.Ok ? "成功：" : "失败：") + r.Message);
                // Exit code 0 means success and 2 means failure; the form path always returns 0.
                return r.Ok ? 0 : 2;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm(opt));
            return 0;
        }
    }
}
