using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using iNotesHelperSetup;
using Xunit;

namespace iNotesHelperSetup.Tests
{
    /// <summary>
    /// Runs the window in this process under Xvfb, with the working directory in a fresh folder
    /// because the start-menu shortcut lands there under Mono.
    /// </summary>
    public class MainFormTests : IDisposable
    {
        readonly string previous = Environment.CurrentDirectory;
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-form-" + Guid.NewGuid().ToString("N"))).FullName;

        public MainFormTests() { Environment.CurrentDirectory = folder; }
        public void Dispose() { Environment.CurrentDirectory = previous; }

        /// <summary>Presses the main button and pumps messages until a label shows the outcome.</summary>
        static void Press(Options opt, string outcome)
        {
            using (var form = new MainForm(opt))
            {
                form.Show();
                form.Controls.OfType<Button>().First(b => b.Text == (opt.Uninstall ? "卸载" : "安装")).PerformClick();
                var sw = Stopwatch.StartNew();
                while (!form.Controls.OfType<Label>().Any(l => l.Text.StartsWith(outcome)) && sw.Elapsed.TotalSeconds < 60)
                    Application.DoEvents();
                Assert.Contains(form.Controls.OfType<Label>(), l => l.Text.StartsWith(outcome));
                Assert.Contains(form.Controls.OfType<Button>(), b => b.Text == "关闭" && b.Enabled);
            }
        }

        [Fact]
        public void WindowInstallsAndUninstalls()
        {
            var dir = Path.Combine(folder, "app");
            var opt = new Options { Dir = dir, Desktop = false, Startup = false, Registry = false, RunAfter = false };
            Press(opt, "安装完成。");
            Assert.True(File.Exists(Path.Combine(dir, "iNotesHelper.exe")));

            Press(new Options { Dir = dir, Uninstall = true }, "已卸载。");
            Assert.False(Directory.Exists(dir));
        }
    }
}
