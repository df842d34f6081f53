using System.Text;

namespace TorveTra.Core;

public static class FileNaming
{
	/// <summary>
	/// A name safe for the file system: colons become dots, other unsafe characters
	/// become hyphens, line breaks become spaces, and leading dots are removed.
	/// </summary>
	public static string SafeName(string name)
	{
		var sb = new StringBuilder();
		foreach (char c in name) {
			if (c == ':') sb.Append('.');
			else if (c == '"' || c == '*' || c == '/' || c == '<' || c == '>' || c == '?' || c == '\\' || c == '|') sb.Append('-');
			else if (c is '\n' or '\r' or '\u0085' or '\u2028' or '\u2029') sb.Append(' ');
			else sb.Append(c);
		}
		string s = sb.ToString().Trim(' ', '\t');
		s = s.TrimStart('.');
		return string.IsNullOrEmpty(s) ? CoreText.Untitled : s;
	}

	/// <summary>Unique base name: Base.ext, or Base 2.ext when that exists.</summary>
	public static string Unique(string @base, string @extension, Func<string, bool> exists)
	{
		string name = @base + "." + @extension;
		if (!exists(name)) return name;
		int n = 2;
		while (exists($"{@base} {n}.{@extension}")) n++;
		return $"{@base} {n}.{@extension}";
	}

	/// <summary>A platform destination has precedence over the plain preset.</summary>
	public static string ExportName(string project, ExportDestination destination, OutputPreset output)
		=> destination.FileSuffix() is { } suffix ? SafeName(project) + " (" + suffix + ")" : ExportName(project, output);

	/// <summary>One version's name: the project's own format keeps the plain name, another adds its title.</summary>
	public static string ExportName(string project, ExportDestination destination, OutputPreset output, VideoFormat version)
		=> version == VideoFormats.Of(output) ? ExportName(project, destination, output)
			: ExportName(project, destination, output) + " (" + version.FileTitle() + ")";

	/// <summary>The history name for an export: the project name, plus a suffix for the format only.</summary>
	public static string ExportName(string project, OutputPreset output) => output switch {
		OutputPreset.Landscape4K => SafeName(project) + " (4K)",
		OutputPreset.Vertical1080 => SafeName(project) + " (" + CoreText.Vertical + ")",
		_ => SafeName(project),
	};
}
