/*
 * Creates, checks and deletes the launcher's .lnk in a Start-menu folder by driving the
 * WScript.Shell COM object late-bound through reflection, so no interop assembly is needed. Ensure
 * opens the link through CreateShortcut, which gives an object for the path whether or not the
 * file exists, and saves only when the file is missing or points elsewhere.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace JalsaNex
{
    // The launcher's shortcut in the user's Start menu, made through the shell's own link object.
    public static class StartMenu
    {
        public const string ShortcutName = "IGI 2 JalsaNex.lnk";

        public static string Folder
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.Programs); }
        }

        // True only when the shortcut was made or pointed at exe again.
        public static bool Ensure(string folder, string exe)
        {
            string path = Path.Combine(folder, ShortcutName);
            object shell = Shell();
            object link = Call(shell, "CreateShortcut", path);
            // Targets are compared case-insensitively, as Windows paths are.
            if (File.Exists(path) && string.Equals((string)Get(link, "TargetPath"), exe, StringComparison.OrdinalIgnoreCase))
                return false;
            // Save writes the file at path, so the folder is made first.
            Directory.CreateDirectory(folder);
            Set(link, "TargetPath", exe);
            Set(link, "WorkingDirectory", Path.GetDirectoryName(exe));
            Call(link, "Save");
            return true;
        }

        public static void Remove(string folder)
        {
            string path = Path.Combine(folder, ShortcutName);
            if (File.Exists(path)) File.Delete(path);
        }

        private static object Shell()
        {
            Type type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null) throw new COMException("The Windows shell is not available.");
            return Activator.CreateInstance(type);
        }

        private static object Call(object target, string name, params object[] arguments)
        {
            // A COM failure inside the call surfaces as the COMException itself rather than
            // wrapped in TargetInvocationException; Get and Set do not unwrap.
            try { return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, arguments); }
            catch (TargetInvocationException ex) when (ex.InnerException is COMException) { throw ex.InnerException; }
        }

        private static object Get(object target, string name)
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
        }

        private static void Set(object target, string name, object value)
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });
        }
    }
}
