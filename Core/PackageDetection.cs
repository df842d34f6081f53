using System.Diagnostics;

namespace TorveTra.Core;

public static class PackageDetection
{
    /// <summary>
    /// Detects which installed package owns the executable running the application.
    /// It must be a file inside the package's own <c>/opt</c> directory which some
    /// package database also claims. Returns <c>null</c> unless the executable
    /// belongs to this application.
    /// </summary>
    public static InstalledPackage? Detect(string package, string? executable, string osRelease, CommandRunner run)
    {
        string root = "/opt/" + package;
        if (executable == null || !executable.StartsWith(root + "/", StringComparison.Ordinal))
            return null;

        (int code, string output) = run.Invoke("dpkg-query", ["-S", executable]);
        if (code == 0 && Owners(output.Split('\n').Select(line => line.Split(':')[0])).Contains(package))
            return new InstalledPackage(PackageFormat.Deb, package);

        (code, output) = run.Invoke("rpm", ["-qf", "--queryformat", @"%{NAME}\n", executable]);
        if (code == 0 && Owners(output.Split('\n')).Contains(package))
            return new InstalledPackage(IsOpenSuse(osRelease) ? PackageFormat.RpmOpenSuse : PackageFormat.RpmFedora, package);

        (code, output) = run.Invoke("pacman", ["-Qqo", executable]);
        if (code == 0 && Owners(output.Split('\n')).Contains(package))
            return new InstalledPackage(PackageFormat.Arch, package);

        return null;
    }

    /// <summary>
    /// The package names a report mentions, stripped of the version, architecture
    /// and alternatives some tools decorate them with. Empty entries are dropped —
    /// a query result ends with a newline, and an empty name found nothing.
    /// </summary>
    private static HashSet<string> Owners(IEnumerable<string> names) =>
        [.. names.SelectMany(name => name.Split(','))
            .Select(name => name.Trim())
            .Where(name => name.Length > 0)];

    /// <summary>
    /// Whether an <c>os-release</c> file names an openSUSE distribution, which is
    /// what decides between the Fedora and OpenSUSE packaging formats.
    /// </summary>
    public static bool IsOpenSuse(string osRelease)
    {
        foreach (string line in (osRelease ?? "").Split('\n'))
        {
            int equals = line.IndexOf('=');
            if (equals < 0) continue;
            string key = line[..equals].Trim();
            if (key is not ("ID" or "ID_LIKE")) continue;
            string[] ids = line[(equals + 1)..].Trim().Trim('"', '\'').Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (ids.Any(id => id.Contains("suse", StringComparison.OrdinalIgnoreCase))) return true;
        }
        return false;
    }

    /// <summary>
    /// The argument list for replacing a package's original installed files with
    /// the one at <paramref name="path"/>, in the package manager of its own format.
    /// <c>null</c> when the command or the privilege escalation program is missing.
    /// </summary>
    public static (string Program, string[] Arguments)? InstallCommand(PackageFormat format,
        string path, string elevate, Func<string, string?> which)
    {
        (string manager, string[] arguments) = format switch
        {
            PackageFormat.Deb => ("apt", new[] { "install", "-y", path }),
            PackageFormat.RpmFedora => ("dnf", new[] { "install", "-y", path }),
            PackageFormat.RpmOpenSuse => ("zypper", new[] { "--non-interactive", "install", "--allow-unsigned-rpm", path }),
            _ => ("pacman", new[] { "-U", "--noconfirm", path }),
        };
        if (which(elevate) is not { } program || which(manager) is not { } command)
            return null;
        return (program, [command, .. arguments]);
    }

    /// <summary>
    /// Locates a program in the usual system directories, or returns <c>null</c>
    /// when none of them holds it.
    /// </summary>
    public static string? Which(string program)
    {
        foreach (string directory in new[] { "/usr/bin", "/bin", "/usr/sbin", "/sbin", "/run/wrappers/bin" })
        {
            string path = Path.Combine(directory, program);
            if (File.Exists(path)) return path;
        }
        return null;
    }

    public static (int Code, string Output) Run(string program, IReadOnlyList<string> arguments)
    {
        string? executable = Which(program);
        if (executable == null) return (-1, "");
        try
        {
            var info = new ProcessStartInfo(executable)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (string argument in arguments) info.ArgumentList.Add(argument);
            info.Environment["LC_ALL"] = "C";

            using Process process = Process.Start(info)!;
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(10_000))
            {
                try { process.Kill(); } catch { }
                return (-1, "");
            }
            return (process.ExitCode, output.Result);
        }
        catch (Exception) { return (-1, ""); }
    }

    public static Version KernelVersion()
    {
        Version v = Environment.OSVersion.Version;
        return v.Major <= 0 ? new Version(0, 0) : v;
    }
}
