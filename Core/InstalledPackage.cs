namespace TorveTra.Core;

/// <summary>
/// Identifies an installed native package together with the packaging format it
/// was installed with.
/// </summary>
public sealed record InstalledPackage(PackageFormat Format, string Name);
