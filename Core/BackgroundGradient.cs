namespace TorveTra.Core;

/// <summary>
/// A preset publish background: a two-stop linear gradient.
/// The Id is the preset's position in <see cref="Presets"/>.
/// </summary>
public sealed record BackgroundGradient(int Id, string Name, RGBA Start, RGBA End)
{
	public static readonly IReadOnlyList<BackgroundGradient> Presets = new (string Name, string Start, string End)[] {
		("Amber", "#F9C04A", "#F0602B"),
		("Ocean", "#1A2980", "#26D0CE"),
		("Violet", "#4A00E0", "#C471ED"),
		("Mint", "#0F9B8E", "#7BE495"),
		("Rose", "#EE5A8F", "#FFC3A0"),
		("Sky", "#56CCF2", "#2F80ED"),
		("Graphite", "#4B4F58", "#141518"),
		("Mist", "#E9E7E3", "#BFC6CF"),
	}.Select((p, i) => new BackgroundGradient(i, p.Name, RGBA.FromHex(p.Start), RGBA.FromHex(p.End))).ToList();

	public static BackgroundGradient Preset(int index) => Presets[Math.Min(Math.Max(index, 0), Presets.Count - 1)];
}
