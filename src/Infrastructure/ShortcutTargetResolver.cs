/*
 * Reads the target path of a .lnk file through the WScript.Shell COM object, using late-bound
 * reflection calls, and returns null on every failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Synolin.Uninstaller.Infrastructure;

public static class ShortcutTargetResolver
{
    public static string? ResolveTarget(string? shortcutPath)
    {
        // Only existing .lnk files are opened; anything else returns null before any COM object is
        // created.
        if (string.IsNullOrWhiteSpace(shortcutPath)
            || !shortcutPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
            || !File.Exists(shortcutPath))
        {
            return null;
        }

        object? shell = null;
        object? shortcut = null;
        try
        {
            Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
            {
                return null;
            }
            shell = Activator.CreateInstance(shellType);
            if (shell is null)
            {
                return null;
            }

            // CreateShortcut on an existing path loads that shortcut rather than writing a file;
            // TargetPath is then read as a property.
            shortcut = shellType.InvokeMember(
                "CreateShortcut",
                BindingFlags.InvokeMethod,
                null,
                shell,
                [shortcutPath]);
            if (shortcut is null)
            {
                return null;
            }

            string? target = shortcut.GetType().InvokeMember(
                "TargetPath",
                BindingFlags.GetProperty,
                null,
                shortcut,
                null) as string;

            // A blank target returns null just as any COM or reflection failure does, so
            // StartupRepository falls back to the .lnk path.
            return string.IsNullOrWhiteSpace(target) ? null : target;
        }
        catch
        {
            return null;
        }
        finally
        {
            // Both COM objects are fully released here, the shortcut before the shell, on every
            // path including the early returns.
            if (shortcut is not null && Marshal.IsComObject(shortcut))
            {
                Marshal.FinalReleaseComObject(shortcut);
            }
            if (shell is not null && Marshal.IsComObject(shell))
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }
}
