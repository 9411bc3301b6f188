/*
 * Creates a Windows .lnk shortcut by late-binding to the WScript.Shell COM object. The shortcut is
 * pointed at the target, its working folder, a description and the target's first icon. The
 * finally block releases both COM objects even when creating or saving the shortcut throws.
 */
using System;
using System.Runtime.InteropServices;

namespace WelneNex
{
    /// <summary>
    /// ساخت میان‌بر ویندوز (.lnk) از طریق شیء COM ‏WScript.Shell.
    /// </summary>
    public static class ShortcutHelper
    {
        public static void Create(string linkPath, string targetPath, string workingDirectory, string description)
        {
            // Throws with a readable message when the ProgID is not registered on the machine,
            // before any COM object exists.
            var shellType = Type.GetTypeFromProgID("WScript.Shell")
                            ?? throw new InvalidOperationException("WScript.Shell روی این سیستم در دسترس نیست.");
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic? link = null;
            try
            {
                link = shell.CreateShortcut(linkPath);
                link.TargetPath = targetPath;
                link.WorkingDirectory = workingDirectory;
                link.Description = description;
                // The ",0" suffix selects the first icon resource in the target file.
                link.IconLocation = targetPath + ",0";
                link.Save();
            }
            finally
            {
                if (link != null) Marshal.FinalReleaseComObject(link);
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
