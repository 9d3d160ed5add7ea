using System;
using System.IO;
using System.Text;

namespace iNotesHelperSetup
{
    /// <summary>
    /// 开始菜单、桌面、开机启动三处的快捷方式，都以 AppName 命名。No COM is asked for IShellLink: the
    /// .lnk bytes are written directly in the Shell Link binary format (MS-SHLLINK), so it also
    /// works where COM is missing.
    /// </summary>
    static class Shortcut
    {
        public static void CreateStartMenuShortcut(string dir, string exe) { Write(PathIn(Environment.SpecialFolder.Programs), dir, exe, ""); }
        public static void CreateDesktopShortcut(string dir, string exe) { Write(PathIn(Environment.SpecialFolder.Desktop), dir, exe, ""); }
        // 开机启动带 /silent，登录时不弹设置页
        public static void CreateStartupShortcut(string dir, string exe) { Write(PathIn(Environment.SpecialFolder.Startup), dir, exe, "/silent"); }

        /// <summary>
        /// Rewrites the startup shortcut for the current folder only when one exists, so an update
        /// never turns autostart back on for a user who turned it off.
        /// </summary>
        public static void RepairStartupShortcut(string dir, string exe)
        {
            if (File.Exists(PathIn(Environment.SpecialFolder.Startup))) CreateStartupShortcut(dir, exe);
        }

        public static void DeleteStartMenuShortcut() { Delete(PathIn(Environment.SpecialFolder.Programs)); }
        public static void DeleteDesktopShortcut() { Delete(PathIn(Environment.SpecialFolder.Desktop)); }
        public static void DeleteStartupShortcut() { Delete(PathIn(Environment.SpecialFolder.Startup)); }

        static string PathIn(Environment.SpecialFolder folder)
        {
            return Path.Combine(Environment.GetFolderPath(folder), Installer.AppName + ".lnk");
        }

        static void Delete(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        /// <summary>
        /// Writes a header, a LinkInfo with the local base path and StringData for the working
        /// directory and arguments. The path is stored both in the ANSI code page and in UTF-16,
        /// since an install folder may hold Chinese that the code page cannot express.
        /// </summary>
        static void Write(string path, string dir, string exe, string args)
        {
            var folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
            var target = Path.Combine(dir, exe);
            var ansi = Encoding.Default.GetBytes(target + "\0");
            var unicode = Encoding.Unicode.GetBytes(target + "\0");

            using (var w = new BinaryWriter(File.Create(path)))
            {
                // ShellLinkHeader：76 字节
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                // HasLinkInfo | HasWorkingDir | IsUnicode，有参数时再加 HasArguments
                w.Write(0x02 | 0x10 | 0x80 | (args.Length > 0 ? 0x20 : 0));
                w.Write(0x80);              // FILE_ATTRIBUTE_NORMAL
                w.Write(new byte[24]);      // 创建、访问、修改时间留空
                w.Write(0);                 // FileSize
                w.Write(0);                 // IconIndex
                w.Write(1);                 // SW_SHOWNORMAL
                w.Write(new byte[12]);      // HotKey 与保留字段

                // LinkInfo：0x24 字节的头，然后是 VolumeID（空卷标）、ANSI 路径、空后缀、Unicode 路径、空后缀
                const int headerSize = 0x24, volumeIdSize = 0x11;
                int local = headerSize + volumeIdSize, suffix = local + ansi.Length;
                int localUnicode = suffix + 1, suffixUnicode = localUnicode + unicode.Length;
                w.Write(suffixUnicode + 2); // LinkInfoSize
                w.Write(headerSize);
                w.Write(1);                 // VolumeIDAndLocalBasePath
                w.Write(headerSize);        // VolumeIDOffset
                w.Write(local);
                w.Write(0);                 // 没有网络路径
                w.Write(suffix);
                w.Write(localUnicode);
                w.Write(suffixUnicode);
                w.Write(volumeIdSize);
                w.Write(3);                 // DRIVE_FIXED
                w.Write(0);                 // 序列号
                w.Write(0x10);              // VolumeLabelOffset
                w.Write((byte)0);
                w.Write(ansi);
                w.Write((byte)0);
                w.Write(unicode);
                w.Write((short)0);

                // StringData：工作目录、参数（UTF-16，前面是字符数）；空字符串不算合法的参数项
                foreach (var s in args.Length > 0 ? new[] { dir, args } : new[] { dir })
                {
                    w.Write((ushort)s.Length);
                    w.Write(Encoding.Unicode.GetBytes(s));
                }
                w.Write(0);                 // TerminalBlock
            }
        }
    }
}
