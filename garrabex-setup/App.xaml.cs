/*
 * Installs the application on this machine: it unpacks a zip stored as a manifest resource into
 * the install folder, then registers the program under the machine-wide Uninstall registry key,
 * writes a batch uninstaller, and creates Start menu and desktop shortcuts. The wizard calls
 * ExtractPayload, WriteRegistry, CreateStartMenuShortcut and CreateDesktopShortcut in that order
 * with one install folder. WriteRegistry measures the folder it is given, so it must run after
 * extraction to report a real size. Writing HKLM keys and Program Files entries needs an elevated
 * process.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows;
using Microsoft.Win32;

namespace WelneNex
{
    public partial class App : Application
    {
    }

    /// <summary>
    /// موتور نصب
    ///  • استخراج بسته برنامه (payload.zip که به‌عنوان منبع داخل نصب‌کننده قرار گرفته)
    ///  • ثبت در رجیستری ویندوز (Add/Remove Programs)
    ///  • ایجاد میان‌برهای منوی شروع و دسکتاپ
    ///  • ایجاد اسکریپت حذف‌نصب (unins-welviro.cmd)
    /// </summary>
    public static class InstallEngine
    {
        /// <summary>
        /// AppName also names both .lnk files, and WriteUninstaller rebuilds those link paths from
        /// it, so shortcuts and uninstall script always agree.
        /// </summary>
        public const string AppName = "WELVIRO DNS Optimizer";
        /// <summary>
        /// The uninstall script hard-codes this file name in its taskkill line, so a rename must be
        /// made in both places.
        /// </summary>
        public const string ExeName = "CydeNex.exe";
        public const string Publisher = "Quavator";
        public const string Version = "2.0.0";
        public const string AppUrl = "https://quavator.example";
        /// <summary>
        /// The uninstall script repeats this key path literally in its reg delete line; both must
        /// change together.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CydeNex";
        /// <summary>
        /// Manifest resource name; if no embedded resource has this name, ExtractPayload throws
        /// before writing any file.
        /// </summary>
        const string PayloadResource = "WelneNex.payload.zip";

        public static string DefaultInstallDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CydeNex");

        /// <summary>
        /// بسته نصب (payload.zip) را از منابع داخلی نصب‌کننده می‌خواند و
        /// محتوای آن را مستقیماً در پوشه برنامه در مقصد باز می‌کند.
        /// </summary>
        public static void ExtractPayload(string installDir)
        {
            // Creating the root first makes the later per-entry directory calls and the prefix
            // check work even for an empty archive.
            Directory.CreateDirectory(installDir);
            using var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(PayloadResource)
                          ?? throw new InvalidOperationException("بسته نصب (payload) داخل نصب‌کننده یافت نشد. نصب‌کننده به‌درستی بیلد نشده است.");
            using var zip = new ZipArchive(s, ZipArchiveMode.Read);
            foreach (var entry in zip.Entries)
            {
                // Zip directory entries have an empty Name (their FullName ends in a slash), so
                // only the folder is created and no file is extracted.
                if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(Path.Combine(installDir, entry.FullName)); continue; }
                var dest = Path.Combine(installDir, entry.FullName);
                var full = Path.GetFullPath(dest);
                // Each file's resolved full path must begin with the install folder plus a
                // trailing separator, so an entry like "..\x.dll" that resolves outside the folder
                // aborts extraction with an IOException; the separator also stops a sibling such
                // as "CydeNexOld" from matching the prefix "CydeNex".
                if (!full.StartsWith(Path.GetFullPath(installDir + Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    throw new IOException("مسیر نامعتبر در بسته نصب: " + entry.FullName);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Existing files are overwritten, so reinstalling into the same folder replaces
                // earlier files.
                entry.ExtractToFile(dest, overwrite: true);
            }
        }

        public static void WriteRegistry(string installDir)
        {
            var exe = Path.Combine(installDir, ExeName);
            // Size is measured before the uninstall script is written, so that script is not
            // counted.
            long size = DirectorySizeKb(installDir);
            // HKLM Uninstall entries are what Windows lists in Add/Remove Programs.
            using var key = Registry.LocalMachine.CreateSubKey(UninstallKey)!;
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", Publisher);
            key.SetValue("URLInfoAbout", AppUrl);
            key.SetValue("DisplayIcon", exe);
            key.SetValue("InstallLocation", installDir);
            // The path is quoted so an install folder containing spaces still runs as one command.
            key.SetValue("UninstallString", "\"" + UninstallerPath(installDir) + "\"");
            // NoModify and NoRepair set to 1 hide the modify and repair options for this entry.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // EstimatedSize is read in kilobytes, matching DirectorySizeKb.
            key.SetValue("EstimatedSize", (int)size, RegistryValueKind.DWord);
            // The script is written last, after the registry entry that points to it.
            WriteUninstaller(installDir);
        }

        /// <summary>
        /// Exceptions here are not caught, so a failure fails the install step in the wizard.
        /// </summary>
        public static void CreateStartMenuShortcut(string installDir)
        {
            var programs = Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms);
            ShortcutHelper.Create(
                Path.Combine(programs, AppName + ".lnk"),
                Path.Combine(installDir, ExeName),
                installDir, "مدیریت DNS اختصاصی qualetor");
        }

        public static void CreateDesktopShortcut(string installDir)
        {
            // A desktop shortcut failure is swallowed, unlike the Start menu one, so it never
            // fails the install.
            try
            {
                var desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                ShortcutHelper.Create(
                    Path.Combine(desktop, AppName + ".lnk"),
                    Path.Combine(installDir, ExeName),
                    installDir, "مدیریت DNS اختصاصی qualetor");
            }
            catch { /* non-fatal */ }
        }

        static string UninstallerPath(string installDir) => Path.Combine(installDir, "unins-welviro.cmd");

        static void WriteUninstaller(string installDir)
        {
            var startMenuLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), AppName + ".lnk");
            var desktopLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), AppName + ".lnk");
            // Each percent sign in a path is doubled because a batch file reads single percent
            // signs as variable references. The script stops the running program, removes both
            // registry values and both shortcuts, waits one second, then deletes the whole install
            // folder, including the script itself.
            var script =
                "@echo off\r\n" +
                "chcp 65001 >nul\r\n" +
                "taskkill /im \"CydeNex.exe\" /f >nul 2>&1\r\n" +
                "reg delete \"HKLM\\Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\CydeNex\" /f >nul 2>&1\r\n" +
                "reg delete \"HKCU\\Software\\Microsoft\\Windows\\CurrentVersion\\Run\" /v CydeNex /f >nul 2>&1\r\n" +
                "del \"" + startMenuLink.Replace("%", "%%") + "\" >nul 2>&1\r\n" +
                "del \"" + desktopLink.Replace("%", "%%") + "\" >nul 2>&1\r\n" +
                "timeout /t 1 >nul\r\n" +
                "rmdir /s /q \"" + installDir.Replace("%", "%%") + "\" >nul 2>&1\r\n";
            // UTF-8 without a byte order mark, paired with chcp 65001 in the script, lets
            // non-ASCII paths survive; a mark would put stray bytes before @echo off.
            File.WriteAllText(UninstallerPath(installDir), script, new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Sums all file lengths under dir recursively and floors to kilobytes; for example
        /// 5,242,880 bytes gives 5120. Any exception returns 90000 instead.
        /// </summary>
        static long DirectorySizeKb(string dir)
        {
            try
            {
                long total = 0;
                foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    total += new FileInfo(f).Length;
                return total / 1024;
            }
            catch { return 90000; }
        }
    }
}
