using System.IO;

using TorveTra.Core;

namespace TorveTra.Projects;

/// <summary>A project as it stands on disk: where it is, and what it says.</summary>
public sealed record ProjectFile(string Path, Project Project)
{
	public string Name => System.IO.Path.GetFileNameWithoutExtension(Path.TrimEnd('/'));

	public string VideoPath => global::TorveTra.Core.ProjectFiles.VideoPath(Path, Project);
	public string ThumbnailPath => ProjectFiles.ThumbnailPath(Path);

	/// <summary>The camera video, or null if this project has none.</summary>
	public string? CameraPath => Project.CameraLead is null ? null : ProjectFiles.CameraPath(Path, Project);
}
