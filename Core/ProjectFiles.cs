namespace TorveTra.Core;

/// <summary>The names of the files inside a project package.</summary>
public static class ProjectFiles
{
    public static string ProjectJsonPath(string package) => Path.Combine(package, "project.json");

    public static string PointerPath(string package) => Path.Combine(package, "pointer.json");

    public static string StylePath(string package) => Path.Combine(package, "style.json");

    public static string AudioLevelsPath(string package) => Path.Combine(package, "levels.json");

    public static string ThumbnailPath(string package) => Path.Combine(package, "thumbnail.jpg");

    public static string VideoPath(string package, Project project) =>
        Path.Combine(package, string.IsNullOrEmpty(project.VideoFile) ? "recording.mkv" : project.VideoFile);

    public static string CameraPath(string package, Project project) =>
        Path.Combine(package, string.IsNullOrEmpty(project.CameraFile) ? "camera.mkv" : project.CameraFile);
}
