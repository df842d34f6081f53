using System.Diagnostics;
using Tmds.DBus.Protocol;
using TorveTra.Foundation;

namespace TorveTra.Platform;

/// <summary>Hands addresses, folders and files to the desktop's own programs.</summary>
public static class FileManager
{
    /// <summary>Opens a web address or a file in the program the desktop has for it.</summary>
    public static void Open(string target)
    {
        if (Desktop.FindProgram("xdg-open") is not { } program)
        {
            Log.Write($"No xdg-open to open {target}");
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(program, [target]) { UseShellExecute = false })?.Dispose();
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Write(e, "open");
        }
    }

    public static void OpenFolder(string folder)
    {
        Directory.CreateDirectory(folder);
        Open(folder);
    }

    /// <summary>Shows a file or folder selected in the file manager, or opens the folder it is in.</summary>
    public static async void ShowItem(string path)
    {
        try
        {
            await Bus.CallAsync("org.freedesktop.FileManager1", "/org/freedesktop/FileManager1",
                "org.freedesktop.FileManager1", "ShowItems", "ass",
                (ref MessageWriter writer) =>
                {
                    writer.WriteArray(new[] { new Uri(Path.GetFullPath(path)).AbsoluteUri });
                    writer.WriteString("");
                });
        }
        catch (Exception e) when (e is DBusException or InvalidOperationException)
        {
            OpenFolder(Path.GetDirectoryName(Path.GetFullPath(path.TrimEnd('/')))!);
        }
    }
}
