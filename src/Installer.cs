/*
 * Turns the installer's command-line switches into an Options object, then installs or uninstalls
 * a per-user copy of the program. Run first asks any running copy to quit with a WM_COPYDATA
 * message and waits for it to exit. It then creates the target folder, unpacks the embedded zip
 * resource into it, writes a readme and copies the setup executable beside it. Unless in update
 * mode, it also creates shortcuts and the per-user uninstall registry entry. Uninstall undoes
 * those steps and can also delete the user configuration folder. Both report progress through a
 * callback that defaults to the temp-folder log, and both return a Result instead of throwing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace iNotesHelperSetup
{
    /// <summary>
    /// 安装器自己的命令行选项：
    ///   /silent            静默安装（用默认选项）
    ///   /dir="路径"        指定安装目录
    ///   /nodesktop         不建桌面快捷方式
    ///   /nostartup         不建开机自启
    ///   /noreg             不写卸载注册表项（应用和功能里看不到）
    ///   /norun             安装完不启动
    ///   /uninstall         卸载（默认保留用户配置）
    ///   /purge             卸载同时删除用户配置
    ///   /?                 显示帮助
    /// </summary>
    sealed class Options
    {
        /// <summary>
        /// Set by /s or /silent; Program then skips the form and exits with a status code.
        /// </summary>
        public bool Silent;
        public bool Uninstall;
        /// <summary>
        /// Default sits under the user's local application data, so no administrator rights are
        /// needed; only a non-blank /dir value replaces it.
        /// </summary>
        public string Dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\iNotesHelper");
        public bool Desktop = true;
        public bool Startup = true;
        public bool Registry = true;
        /// <summary>
        /// Off by default; /run and /update turn it on and /norun turns it off. Switches apply in
        /// order, so "/update /norun" ends false but "/norun /update" ends true.
        /// </summary>
        public bool RunAfter;
        /// <summary>/update：自动更新专用开关。只覆盖程序文件，不重建快捷方式、不改卸载登记，完成后静默启动主程序。</summary>
        public bool Update;
        /// <summary>
        /// Cleared only by /purge and read only by Uninstall.
        /// </summary>
        public bool KeepConfig = true;
        public bool Help;

        /// <summary>
        /// Each argument is trimmed and blank ones are skipped. Unknown keys are ignored without
        /// error, and a later switch overrides an earlier one.
        /// </summary>
        public static Options Parse(string[] args)
        {
            var o = new Options();
            foreach (var raw in args)
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var a = raw.Trim();
                // Drops one dash from a leading "--", so "--h" arrives as "-h".
                if (a.StartsWith("--", StringComparison.Ordinal)) a = a.Substring(1);
                // 支持 /dir="X:\Program Files\iNotesHelper" 这种键和值写在同一个参数里的形式
                var key = a;
                string val = null;
                // Splits at the first '=', so a value may itself contain '='. Requiring eq > 0
                // means an argument that starts with '=' keeps its whole text as the key. Example:
                // /dir="D:\My Apps" gives key "/dir" and value D:\My Apps.
                var eq = a.IndexOf('=');
                if (eq > 0)
                {
                    key = a.Substring(0, eq);
                    // cmd 把 /dir="X:\..." 原样交给程序；引号保留会让 Directory.CreateDirectory 又看到带引号的路径
                    val = a.Substring(eq + 1).Trim().Trim('"');
                }
                // Only the key is lowercased, so /SILENT matches while the /dir value keeps its
                // case.
                switch (key.ToLowerInvariant())
                {
                    case "/?": case "-h": case "/help": o.Help = true; break;
                    case "/s": case "/silent": o.Silent = true; break;
                    case "/uninstall": o.Uninstall = true; break;
                    case "/purge": o.KeepConfig = false; break;
                    case "/dir":
                        // An empty "/dir=" leaves the default directory in place.
                        if (!string.IsNullOrWhiteSpace(val)) o.Dir = val;
                        break;
                    case "/nodesktop": o.Desktop = false; break;
                    case "/nostartup": o.Startup = false; break;
                    case "/noreg": o.Registry = false; break;
                    case "/norun": o.RunAfter = false; break;
                    case "/run": o.RunAfter = true; break;
                    case "/update":
                        o.Update = true;
                        o.Desktop = false;    // 不重建快捷方式
                        o.Startup = false;    // 不动开机启动项
                        o.Registry = false;   // 不改卸载登记
                        o.RunAfter = true;    // 完成后拉起主程序
                        break;
                }
            }
            return o;
        }

        /// <summary>
        /// Appends one timestamped line to a fixed file in the temp folder that grows across runs.
        /// Every exception is swallowed so that logging can never abort an install or uninstall.
        /// </summary>
        public static void Log(string line)
        {
            try
            {
                var path = Path.Combine(Path.GetTempPath(), "iNotesHelper_Setup.log");
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Program shows this text in a message box when /?, -h or /help is given.
        /// </summary>
        public const string HelpText =
@"iNotesHelper 安装器（免管理员，装到当前用户目录）

用法：iNotesHelper_Setup.exe [选项]
  /silent            静默安装（用默认选项，进度写 %TEMP%\iNotesHelper_Setup.log）
  /dir=<目录>         指定安装目录（默认 %LOCALAPPDATA%\Programs\iNotesHelper）
  /nodesktop         不创建桌面快捷方式
  /nostartup         不设置开机自启
  /noreg             不写「应用和功能」里的卸载项
  /norun             安装完成后不启动程序
  /update            更新模式：只覆盖程序文件并重启程序，不重建快捷方式、不改卸载登记
                     （供程序内自动更新调用，常与 /silent /dir 合用）
  /uninstall         卸载（默认保留 %LOCALAPPDATA%\iNotesHelper 下的用户配置）
  /purge             卸载时同时删除用户配置（与 /uninstall 合用）
  /?                 显示本帮助";
    }

    static class Installer
    {
        public const string AppName = "iNotesHelper";
        public const string MainExe = "iNotesHelper.exe";
        /// <summary>
        /// 卸载登记里的「显示版本」，取自安装器自身的文件版本。
        /// </summary>
        public static readonly string AppVersion = TrimDisplayVersion(
            FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion ?? "1.0.0");

        /// <summary>
        /// Relative to HKEY_CURRENT_USER; WriteUninstallRegistry and DeleteUninstallRegistry both
        /// append AppName to it.
        /// </summary>
        const string UninstallRoot = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

        /// <summary>
        /// FindWindow matches this exact window title with any window class; both the shutdown
        /// request and the exit polling depend on it.
        /// </summary>
        const string WindowTitle = "WndProc_Window_brataLia";
        const int WM_COPYDATA = 0x004A;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref COPYDATASTRUCT lParam);

        /// <summary>
        /// Sequential layout mirrors the Win32 COPYDATASTRUCT field order so SendMessage can
        /// marshal it by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// 超过三段的版本去掉尾部的 "0" 段，最少保留三段。
        /// </summary>
        static string TrimDisplayVersion(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return "1.0.0";
            var pieces = version.Trim().Split('.');
            while (pieces.Length > 3 && pieces[pieces.Length - 1] == "0")
                Array.Resize(ref pieces, pieces.Length - 1);
            return string.Join(".", pieces);
        }

        /// <summary>
        /// 发 SHUTDOWN，等待进程退出。
        /// </summary>
        public static bool TryShutdownRunning(TimeSpan wait)
        {
            // If no such window exists, the method returns true at once without checking the
            // process list.
            var window = FindWindow(null, WindowTitle);
            if (window == IntPtr.Zero)
                return true;

            try
            {
                // The command is sent as UTF-16 with no terminator, so cbData is twice the
                // character count.
                const string json = "{\"ActionId\":\"setup\",\"ActionName\":\"安装器\",\"CMD\":\"SHUTDOWN\",\"Data\":{}}";
                var bytes = Encoding.Unicode.GetBytes(json);
                // The payload goes into unmanaged memory so the receiver can read it through
                // lpData. It can be freed in finally because SendMessage does not return until the
                // message is handled.
                var cds = new COPYDATASTRUCT { dwData = IntPtr.Zero, cbData = bytes.Length, lpData = Marshal.AllocHGlobal(bytes.Length) };
                try
                {
                    Marshal.Copy(bytes, 0, cds.lpData, bytes.Length);
                    // The return value is ignored; the polling below alone decides success.
                    SendMessage(window, WM_COPYDATA, IntPtr.Zero, ref cds);
                }
                finally
                {
                    Marshal.FreeHGlobal(cds.lpData);
                }
            }
            catch (Exception ex)
            {
                Options.Log("发送 SHUTDOWN 失败：" + ex.Message);
            }

            var sw = Stopwatch.StartNew();
            // Success needs both the window gone and no process with AppName's name. Polling every
            // 300 ms, an 8-second wait makes about 27 checks.
            while (sw.Elapsed < wait)
            {
                if (FindWindow(null, WindowTitle) == IntPtr.Zero && !AnyProcessRunning())
                    return true;
                Thread.Sleep(300);
            }
            // One last check after the timeout, so an exit during the final sleep still counts as
            // success.
            return FindWindow(null, WindowTitle) == IntPtr.Zero && !AnyProcessRunning();
        }

        static bool AnyProcessRunning()
        {
            // If enumeration throws, the app is treated as not running so an install is not
            // blocked.
            try { return Process.GetProcessesByName(AppName).Length > 0; }
            catch { return false; }
        }

        /// <summary>
        /// Ok starts false and is set only on success. Message is filled in either case, and
        /// InstallDir echoes the requested directory.
        /// </summary>
        public sealed class Result
        {
            public bool Ok;
            public string Message = "";
            public string InstallDir = "";
        }

        public static Result Run(Options o, Action<int, string> progress = null)
        {
            var r = new Result { InstallDir = o.Dir };
            // Without a callback, messages go to the log and the percentages are dropped.
            Action<int, string> report = progress ?? ((p, m) => Options.Log(m));

            // 1) 停掉正在运行的旧版本
            if (!TryShutdownRunning(TimeSpan.FromSeconds(8)))
            {
                // Returns before touching the disk, so files still held by the running program are
                // never overwritten.
                r.Message = "iNotesHelper 正在运行且没有退出。\r\n请先右键任务栏托盘里的 iNotesHelper 图标选择退出，然后重新安装。";
                return r;
            }

            // 2) 目录
            try { Directory.CreateDirectory(o.Dir); }
            catch (Exception ex) { r.Message = "无法创建安装目录：" + ex.Message; return r; }
            // Progress runs 2, then 5–65 during extraction, then 70, 85 and 92.
            report(2, "准备安装到 " + o.Dir);

            // 3) 解压内嵌的 payload.zip
            if (!ExtractPayload(o.Dir, report))
            {
                r.Message = "解压程序文件失败，安装目录可能没有写入权限或被占用。";
                return r;
            }
            report(70, "程序文件已写入");

            // 4) 说明文件 / 自身 / 快捷方式 / 卸载注册
            try
            {
                // Both steps run in update mode too. A readme write failure throws into the outer
                // catch, while CopySelf only logs its failures.
                WriteReadme(o.Dir);
                CopySelf(o.Dir);
                if (!o.Update)
                {
                    Shortcut.CreateStartMenuShortcut(o.Dir, MainExe);
                    // When an option is off, an existing shortcut is removed, so reinstalling with
                    // /nodesktop deletes an earlier desktop shortcut.
                    if (o.Desktop) Shortcut.CreateDesktopShortcut(o.Dir, MainExe); else Shortcut.DeleteDesktopShortcut();
                    if (o.Startup) Shortcut.CreateStartupShortcut(o.Dir, MainExe); else Shortcut.DeleteStartupShortcut();
                    report(85, "快捷方式已创建");

                    // Likewise /noreg removes an uninstall entry left by an earlier install.
                    if (o.Registry) WriteUninstallRegistry(o.Dir); else DeleteUninstallRegistry();
                    report(92, "安装信息已登记");
                }
                else
                {
                    // 更新模式：快捷方式与卸载登记维持现状，只换文件，并修复一次开机启动快捷方式。
                    report(85, "更新模式：保留快捷方式与卸载登记");
                    // A repair failure is only logged and does not turn the update into an error.
                    try { Shortcut.RepairStartupShortcut(o.Dir, MainExe); } catch (Exception ex) { Options.Log("修复开机启动快捷方式失败：" + ex.Message); }
                    Options.Log("更新模式安装：" + o.Dir);
                }

                // Ok is set before the launch, so a failed start is logged but leaves the result
                // successful.
                r.Ok = true;
                r.Message = o.Update ? "更新完成。" : "安装完成。";
                Options.Log((o.Update ? "更新成功：" : "安装成功：") + o.Dir);

                if (o.RunAfter)
                {
                    var exe = Path.Combine(o.Dir, MainExe);
                    try
                    {
                        var psi = new ProcessStartInfo(exe) { WorkingDirectory = o.Dir, UseShellExecute = true };
                        // Only update mode passes /silent; a normal install starts the program
                        // with no arguments.
                        if (o.Update) psi.Arguments = "/silent";
                        Process.Start(psi);
                    }
                    catch (Exception ex) { Options.Log("启动失败：" + ex.Message); }
                }
            }
            catch (Exception ex)
            {
                r.Message = "安装过程中出错：" + ex.Message;
                Options.Log("安装异常：" + ex);
            }
            return r;
        }

        static bool ExtractPayload(string dir, Action<int, string> report)
        {
            try
            {
                // The resource must be named exactly "payload.zip"; a missing resource yields null
                // and the install fails.
                using (var stream = typeof(Installer).Assembly.GetManifestResourceStream("payload.zip"))
                {
                    if (stream == null) { Options.Log("找不到内嵌的 payload.zip"); return false; }
                    using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                    {
                        int total = archive.Entries.Count, done = 0;
                        foreach (var entry in archive.Entries)
                        {
                            // Zip paths use '/', which is converted here. An entry with an empty
                            // Name is a directory entry and only creates the folder.
                            var target = Path.Combine(dir, entry.FullName.Replace('/', Path.DirectorySeparatorChar));
                            if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(target); }
                            else
                            {
                                // Parent folders are created for every file because an archive
                                // need not list directory entries.
                                Directory.CreateDirectory(Path.GetDirectoryName(target));
                                using (var ins = entry.Open())
                                using (var outs = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None))
                                    ins.CopyTo(outs);
                            }
                            done++;
                            // Maps entries onto 5–65 percent. With 30 entries, the 15th reports 5
                            // + 60·15/30 = 35.
                            if (total > 0) report(5 + (int)(60.0 * done / total), "写入 " + entry.Name);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any failure stops extraction; files already written stay on disk.
                Options.Log("解压失败：" + ex);
                return false;
            }
        }

        /// <summary>
        /// Places the setup executable in the install folder, where the uninstall entry and icon
        /// point. It skips the copy when already running from there, since copying a file onto
        /// itself would fail.
        /// </summary>
        static void CopySelf(string dir)
        {
            try
            {
                var self = Process.GetCurrentProcess().MainModule.FileName;
                var dst = Path.Combine(dir, "iNotesHelper_Setup.exe");
                if (string.Equals(self, dst, StringComparison.OrdinalIgnoreCase)) return;
                File.Copy(self, dst, true);
            }
            catch (Exception ex) { Options.Log("复制安装器自身失败（不影响主程序）：" + ex.Message); }
        }

        static void WriteReadme(string dir)
        {
            var text =
@"iNotesHelper " + AppVersion + @"（Quicker ↔ Word/WPS/Zotero 桥）
==================================================

一、安装位置
  本目录。安装器已创建快捷方式：开始菜单（iNotesHelper）、桌面（可选）、开机启动（可选）。
  卸载：运行本目录下的 iNotesHelper_Setup.exe /uninstall /dir=""" + dir + @"""，或在「设置 → 应用」里卸载。

二、首次使用要设置的项（双击 iNotesHelper.exe 打开设置页）
  1. 端口：默认 49464，被占用时改成别的（Quicker 动作里的回调地址要同步改）。
  2. 是否启动 HTTP 服务（StartServer）：需要接收 Zotero/浏览器回传时打开。
  3. 图像根目录：剪贴板/笔记图片的保存位置，留空则用默认目录。
  4. Word/WPS 与浏览器进程名、类名：按你实际用 WPS 还是 Office 填写。
  5. Zotero 相关字段名与样式：影响因子/分区字段名；Zotero 版本自动检测（支持 7.0 及以上）。

  开机自启的快捷方式带 /silent，登录时不弹设置页；手动双击 exe 才打开设置。

三、日志与配置在哪里
  日志：%LOCALAPPDATA%\iNotesHelper\logs\YYYYMMDD.log
  配置：%LOCALAPPDATA%\iNotesHelper\iNotesHelper.exe_Url_*\1.0.0.0\user.config
  注意：配置目录由「exe 所在路径」推导，换安装位置等于换一份新配置（旧配置不会自动跟过来）。
  升级安装（同一目录覆盖）不会丢配置。

四、与 Quicker 的配合
  Quicker 动作通过 WM_COPYDATA 发命令（窗口标题 WndProc_Window_brataLia），
  指令格式 {""ActionId"":""…"",""ActionName"":""…"",""CMD"":""…"",""Data"":{…}}。
  提示统一走 quicker:showmessage（错误用 quicker:showmessage:error）。

五、要求
  Windows 7 SP1 及以上、.NET Framework 4.7.2（Win10/11 自带）、64 位系统。

六、自动更新
  启动 20 秒后自动检查一次（12 小时内最多一次），失败只记日志、不打扰。
  发现新版本：弹窗询问 → 下载 → SHA-256 校验 → 安装器 /update 覆盖当前目录 → 自动重启。
  手动检查：设置页「关于 iNotesHelper → 立即检查更新」。
  命令行：iNotesHelper.exe /checkupdate（0=已最新 3=有新版 4=失败），加 /apply 直接下载安装。
  更新地址在设置页「关于 iNotesHelper」里，默认指向官方发布页的 update.json。
";
            // Written as UTF-8 with a byte-order mark so editors recognise the encoding of the
            // non-ASCII text; an existing readme is overwritten.
            File.WriteAllText(Path.Combine(dir, "使用说明.txt"), text, new UTF8Encoding(true));
        }

        static void WriteUninstallRegistry(string dir)
        {
            // CreateSubKey opens the key if it exists, so a reinstall overwrites the values in
            // place.
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallRoot + "\\" + AppName))
            {
                key.SetValue("DisplayName", AppName);
                key.SetValue("DisplayVersion", AppVersion);
                key.SetValue("Publisher", "brataLia");
                key.SetValue("InstallLocation", dir);
                key.SetValue("DisplayIcon", Path.Combine(dir, "iNotesHelper_Setup.exe"));
                // The paths are quoted because the install directory may contain spaces; /dir
                // passes it on, or uninstall would clear the default directory instead.
                key.SetValue("UninstallString", "\"" + Path.Combine(dir, "iNotesHelper_Setup.exe") + "\" /uninstall /dir=\"" + dir + "\"");
                // These DWORD flags tell Windows to offer only removal for this entry, with no
                // modify or repair actions.
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        static void DeleteUninstallRegistry()
        {
            // Passing false means a missing key does not throw; other errors are swallowed too.
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstallRoot + "\\" + AppName, false); } catch { }
        }

        /// <summary>
        /// Uses o.Dir, so an install made with /dir must be uninstalled with the same /dir, as the
        /// uninstall entry and 使用说明.txt give it, or only the default directory is cleared.
        /// </summary>
        public static Result Uninstall(Options o, Action<int, string> progress = null)
        {
            var r = new Result { InstallDir = o.Dir };
            Action<int, string> report = progress ?? ((p, m) => Options.Log(m));

            // 1) 请求正在运行的程序退出
            if (!TryShutdownRunning(TimeSpan.FromSeconds(8)))
            {
                r.Message = "iNotesHelper 正在运行，无法卸载。请先从托盘退出再重试。";
                return r;
            }
            report(10, "已退出程序");

            // 2) 快捷方式 / 卸载登记
            Shortcut.DeleteDesktopShortcut();
            Shortcut.DeleteStartupShortcut();
            Shortcut.DeleteStartMenuShortcut();
            DeleteUninstallRegistry();
            report(40, "快捷方式与安装登记已清理");

            // 3) 程序目录（删不掉的文件只记日志）
            try
            {
                if (Directory.Exists(o.Dir))
                {
                    // Each file and subfolder is deleted on its own, so one locked item does not
                    // stop the rest. A setup executable running from this folder cannot delete
                    // itself, so that failure is only logged.
                    foreach (var f in Directory.GetFiles(o.Dir))
                    {
                        try { File.Delete(f); } catch (Exception ex) { Options.Log("删除失败：" + f + " -> " + ex.Message); }
                    }
                    foreach (var d in Directory.GetDirectories(o.Dir))
                    {
                        try { Directory.Delete(d, true); } catch (Exception ex) { Options.Log("删除目录失败：" + d + " -> " + ex.Message); }
                    }
                    // 最后尝试删掉已清空的安装目录
                    try { Directory.Delete(o.Dir, false); } catch { }
                }
                report(90, "程序文件已删除");
            }
            catch (Exception ex) { Options.Log("卸载清理异常：" + ex); }

            // 4) 用户配置（需要时）
            if (!o.KeepConfig)
            {
                // The configuration folder is local application data plus AppName, separate from
                // the default install folder under Programs.
                var cfg = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppName);
                try { if (Directory.Exists(cfg)) Directory.Delete(cfg, true); } catch (Exception ex) { Options.Log("删除配置失败：" + ex.Message); }
            }

            // Reported as success even when some files could not be deleted; those appear only in
            // the log.
            r.Ok = true;
            r.Message = o.KeepConfig
                ? "已卸载。用户配置（端口、令牌、字段名等）保留在 %LOCALAPPDATA%\\iNotesHelper，重装后不会自动复用。"
                : "已卸载，用户配置也已删除。";
            Options.Log("卸载完成：" + o.Dir);
            return r;
        }
    }
}
