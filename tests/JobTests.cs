/*
 * Runs the built setup exe as separate mono processes, each in its own temporary home, and then
 * checks what it left behind. It inspects the installed files, shortcuts decoded by ReadLink,
 * Mono's file-based registry values.xml and the setup log. It also checks the log the started main
 * program appends its arguments to. Most tests run setup twice, so the second run is judged
 * against what the first created. One test calls Options.Parse directly in-process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using iNotesHelperSetup;
using Xunit;

namespace iNotesHelperSetup.Tests
{
    /// <summary>
    /// Each job runs the built setup exe under mono with HOME, TMPDIR and the working directory set
    /// to a fresh folder, since Mono reads them only at process start. Under Mono the start-menu
    /// and startup shortcuts are one file in the working directory; the desktop one is in HOME.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// The test project references the setup assembly, so its Location is the exe that mono
        /// runs.
        /// </summary>
        static readonly string SetupExe = typeof(Options).Assembly.Location;
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own folder.
        /// </summary>
        readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "setup-test-" + Guid.NewGuid().ToString("N"))).FullName;
        /// <summary>
        /// The space and Chinese characters test /dir quoting and the UTF-16 path written into
        /// shortcuts.
        /// </summary>
        string App => Path.Combine(home, "应用 目录");
        string CwdLink => Path.Combine(home, "iNotesHelper.lnk");
        string DesktopLink => Path.Combine(home, "Desktop", "iNotesHelper.lnk");
        string RegistryEntry => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/inoteshelper");
        string Log => File.ReadAllText(Path.Combine(home, "iNotesHelper_Setup.log"));
        string StubLog => Path.Combine(home, "iNotesHelper_stub.log");

        int Setup(string args)
        {
            // The exe path is quoted here; callers pass args verbatim and quote /dir themselves.
            var psi = new ProcessStartInfo("mono", "\"" + SetupExe + "\" " + args) { UseShellExecute = false, WorkingDirectory = home };
            // Removing XDG_ variables keeps special-folder lookups based on HOME, so they stay
            // inside this folder.
            foreach (var key in psi.EnvironmentVariables.Keys.Cast<string>().Where(k => k.StartsWith("XDG_")).ToList())
                psi.EnvironmentVariables.Remove(key);
            psi.EnvironmentVariables["HOME"] = home;
            // Setting TMPDIR puts the temp-folder setup log and the main program's log inside
            // home, where Log and StubLog look.
            psi.EnvironmentVariables["TMPDIR"] = home;
            using (var p = Process.Start(psi))
            {
                // A hung setup fails after 60 s instead of blocking the run.
                Assert.True(p.WaitForExit(60000));
                return p.ExitCode;
            }
        }

        /// <summary>Lines the stand-in main program wrote, one a start, waited for since it runs on its own.</summary>
        string[] MainProgramRuns(int count)
        {
            // Polls at most 100 times, 200 ms apart, for about 20 s. It returns whatever lines
            // exist, or an empty array if the file never appears.
            for (int i = 0; i < 100 && (!File.Exists(StubLog) || File.ReadAllLines(StubLog).Length < count); i++) Thread.Sleep(200);
            return File.Exists(StubLog) ? File.ReadAllLines(StubLog) : new string[0];
        }

        /// <summary>Reads target, working directory and arguments back out of a .lnk (MS-SHLLINK).</summary>
        static string[] ReadLink(string path)
        {
            var b = File.ReadAllBytes(path);
            // LinkFlags sit at byte 20, after the 4-byte size and the 16-byte CLSID. LinkInfo
            // starts right after the 76-byte header, and its field at +28 is the offset of the
            // Unicode base path.
            int flags = BitConverter.ToInt32(b, 20), info = 76;
            int start = info + BitConverter.ToInt32(b, info + 28), end = start;
            while (b[end] != 0 || b[end + 1] != 0) end += 2;
            var target = Encoding.Unicode.GetString(b, start, end - start);
            // LinkInfoSize, the first LinkInfo field, skips to StringData.
            int pos = info + BitConverter.ToInt32(b, info);
            // Each StringData entry is a ushort character count followed by 2n bytes, and pos
            // moves past it.
            Func<string> next = () => { int n = BitConverter.ToUInt16(b, pos); pos += 2 + 2 * n; return Encoding.Unicode.GetString(b, pos - 2 * n, 2 * n); };
            var dir = next();
            // Arguments exist only when the HasArguments flag 0x20 is set.
            return new[] { target, dir, (flags & 0x20) != 0 ? next() : "" };
        }

        [Fact]
        public void SilentInstallWritesFilesShortcutsEntryAndLog()
        {
            Assert.Equal(0, Setup("/silent \"/dir=" + App + "\" /run"));

            Assert.True(File.Exists(Path.Combine(App, "iNotesHelper.exe")));
            Assert.True(File.Exists(Path.Combine(App, "使用说明.txt")));
            Assert.True(File.Exists(Path.Combine(App, "iNotesHelper_Setup.exe")));
            var exe = Path.Combine(App, "iNotesHelper.exe");
            Assert.Equal(new[] { exe, App, "" }, ReadLink(DesktopLink));
            Assert.Equal(new[] { exe, App, "/silent" }, ReadLink(CwdLink));
            Assert.Contains(App, File.ReadAllText(Path.Combine(RegistryEntry, "values.xml")));
            Assert.Contains("安装成功：" + App, Log);
            // One empty line means the main program was started exactly once with no arguments,
            // since string.Join of no args is empty.
            Assert.Equal(new[] { "" }, MainProgramRuns(1));
        }

        [Fact]
        public void SwitchesRemoveWhatAnEarlierInstallMade()
        {
            Assert.Equal(0, Setup("/s \"/dir=" + App + "\""));
            // This second run alone sets the switches, so it must undo what the first run created.
            Assert.Equal(0, Setup("/s \"/dir=" + App + "\" /nodesktop /nostartup /noreg /norun"));

            Assert.True(File.Exists(Path.Combine(App, "iNotesHelper.exe")));
            Assert.False(File.Exists(DesktopLink));
            Assert.False(File.Exists(CwdLink));
            Assert.False(Directory.Exists(RegistryEntry));
            // 不等满 20 秒：程序若被启动，3 秒内就会写下一行
            Thread.Sleep(3000);
            Assert.False(File.Exists(StubLog), "/norun must not start the main program");
        }

        [Fact]
        public void UpdateOverwritesFilesKeepsShortcutsAndRestartsSilently()
        {
            // With /nostartup, no startup shortcut exists. Deleting the exe and overwriting the
            // desktop link then show whether the update rewrites program files while leaving
            // shortcuts alone.
            Assert.Equal(0, Setup("/silent \"/dir=" + App + "\" /nostartup"));
            File.Delete(Path.Combine(App, "iNotesHelper.exe"));
            File.WriteAllText(DesktopLink, "own");

            Assert.Equal(0, Setup("/silent /update \"/dir=" + App + "\""));

            Assert.True(File.Exists(Path.Combine(App, "iNotesHelper.exe")));
            Assert.Equal("own", File.ReadAllText(DesktopLink));
            Assert.False(File.Exists(CwdLink), "an update must not turn autostart back on");
            Assert.True(Directory.Exists(RegistryEntry));
            // The update restarts the program with /silent.
            Assert.Equal(new[] { "/silent" }, MainProgramRuns(1));
        }

        [Fact]
        public void UninstallKeepsConfigUnlessPurged()
        {
            // Created beforehand as the per-user config folder that uninstall should keep unless
            // purged.
            var config = Directory.CreateDirectory(Path.Combine(home, ".local/share/iNotesHelper")).FullName;
            Assert.Equal(0, Setup("/silent \"/dir=" + App + "\""));

            // 像「设置 → 应用」那样执行登记的卸载命令（加 /silent 免开窗口）
            var command = XDocument.Load(Path.Combine(RegistryEntry, "values.xml")).Root.Elements().Single(v => (string)v.Attribute("name") == "UninstallString").Value;
            // UninstallString is a quoted exe path followed by switches. Cutting after the first
            // quote-space keeps the switches, so "\"X\" /a" yields "/a".
            Assert.Equal(0, Setup("/silent " + command.Substring(command.IndexOf("\" ") + 2)));
            Assert.False(Directory.Exists(App));
            Assert.False(File.Exists(DesktopLink));
            Assert.False(File.Exists(CwdLink));
            Assert.False(Directory.Exists(RegistryEntry));
            Assert.True(Directory.Exists(config));

            Assert.Equal(0, Setup("/silent /uninstall /purge \"/dir=" + App + "\""));
            Assert.False(Directory.Exists(config));
        }

        [Fact]
        public void FailedSilentInstallExitsTwo()
        {
            // A folder with the exe's name makes extraction fail.
            Directory.CreateDirectory(Path.Combine(App, "iNotesHelper.exe"));

            Assert.Equal(2, Setup("/silent \"/dir=" + App + "\""));
            Assert.Contains("失败：解压程序文件失败", Log);

            File.WriteAllText(Path.Combine(home, "file"), "");
            // A directory cannot be created under a regular file.
            Assert.Equal(2, Setup("/silent \"/dir=" + Path.Combine(home, "file", "sub") + "\""));
            Assert.Contains("失败：无法创建安装目录", Log);
        }

        [Fact]
        public void ParseFollowsItsRules()
        {
            var standard = new Options().Dir;
            Assert.Equal(@"C:\a b", Options.Parse(new[] { "/dir=\"C:\\a b\"" }).Dir);
            // An empty or blank /dir keeps the default, and switch names ignore case.
            Assert.Equal(standard, Options.Parse(new[] { "/dir=", "/DIR=  " }).Dir);
            // Only the first '=' splits the name from the value.
            Assert.Equal("x=y", Options.Parse(new[] { "/dir=x=y" }).Dir);
            Assert.True(Options.Parse(new[] { "/SILENT" }).Silent);
            Assert.True(Options.Parse(new[] { "--h" }).Help);
            Assert.False(Options.Parse(new[] { "--silent", "=/s" }).Silent);

            var update = Options.Parse(new[] { "/update" });
            // /update implies starting afterwards and turns off creating shortcuts and the
            // registry entry. Later switches win: /norun after /update, /run after /norun.
            Assert.True(update.Update && update.RunAfter);
            Assert.False(update.Desktop || update.Startup || update.Registry);
            Assert.False(Options.Parse(new[] { "/update", "/norun" }).RunAfter);
            Assert.True(Options.Parse(new[] { "/norun", "/run" }).RunAfter);
            Assert.False(Options.Parse(new[] { "/uninstall", "/purge" }).KeepConfig);
        }
    }
}
