using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace TorveTra.Platform
{
    // Directly when the trash is where it's expected to be, through gio (which
    // speaks the trash spec) or KIO otherwise.
    public static class Trash
    {
        // Straight to the trash specification first; the helpers below are only
        // tried when that move can't be made.
        public static void Move(string path)
        {
            path = Path.GetFullPath(path.TrimEnd('/'));
            string dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            string trash = Path.Combine(
                string.IsNullOrEmpty(dataHome)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share")
                    : dataHome,
                "Trash");
            string files = Path.Combine(trash, "files");
            string info = Path.Combine(trash, "info");
            try
            {
                Directory.CreateDirectory(files);
                Directory.CreateDirectory(info);
                string name = Path.GetFileName(path);
                string unique = name;
                for (int n = 2; File.Exists(Path.Combine(files, unique))
                    || Directory.Exists(Path.Combine(files, unique))
                    || File.Exists(Path.Combine(info, unique + ".trashinfo")); n++)
                    unique = $"{Path.GetFileNameWithoutExtension(name)} {n}{Path.GetExtension(name)}";
                // The info file before the move, the way the specification has the
                // order of the two (info first, then the move).
                string infoFile = Path.Combine(info, unique + ".trashinfo");
                File.WriteAllText(infoFile,
                    $"[Trash Info]\nPath={Uri.EscapeDataString(path).Replace("%2F", "/")}\nDeletionDate={DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}\n");
                try
                {
                    if (Directory.Exists(path))
                        // No recursive copy-and-delete fallback — across filesystems
                        // the helpers below manage that part themselves.
                        Directory.Move(path, Path.Combine(files, unique));
                    else
                        File.Move(path, Path.Combine(files, unique));
                    return;
                }
                catch (IOException)
                {
                    File.Delete(infoFile);
                    // Across filesystems — the helpers below cope where this can't.
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }

            foreach ((string program, string[] args) in new[]
            {
                ("gio", new[] { "trash", path }),
                ("kioclient", new[] { "move", path, "trash:/" })
            })
            {
                string executable = Desktop.FindProgram(program);
                if (executable == null)
                    continue;
                var start = new ProcessStartInfo(executable)
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true
                };
                foreach (string argument in args)
                    start.ArgumentList.Add(argument);
                using Process helper = Process.Start(start);
                bool exited = helper != null && helper.WaitForExit(15000);
                if (exited && helper.ExitCode == 0 && !Directory.Exists(path) && !File.Exists(path))
                    return;
            }
            throw new IOException($"{Path.GetFileName(path)} could not be moved to the trash.");
        }
    }
}
