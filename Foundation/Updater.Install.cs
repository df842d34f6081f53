using TorveTra.Core;

namespace TorveTra.Foundation;

public sealed partial class Updater
{
    /// <summary>
    /// Whether the update can be put on here: this product installs through the package manager,
    /// this copy came from a package the update has a build of, and the package manager and the
    /// elevation program are there to run.
    /// </summary>
    private bool CanInstall(UpdateInfo update) =>
        _options.InstallsPackages
        && Installed is { } installed
        && update.PackageFor(installed.Format) is { } package
        && PackageDetection.InstallCommand(installed.Format, package.File, Elevate, PackageDetection.Which) != null;
}
