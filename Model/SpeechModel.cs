namespace TorveTra.Model;

/// <summary>A model transcription runs on, and where it is downloaded from.</summary>
public sealed record SpeechModel(string Name, int Megabytes, string Sha1)
{
    /// <summary>All of them, the smallest first.</summary>
    public static readonly IReadOnlyList<SpeechModel> All =
    [
        new("tiny", 75, "bd577a113a864445d4c299885e0cb97d4ba92b5f"),
        new("base", 142, "465707469ff3a37a2b9b8d8f89f2f99de7299dac"),
        new("small", 466, "55356645c2b361a969dfd0ef2c5a50d530afd8d5"),
        new("medium", 1500, "fd9727b6e1217c2f614f9b698455c4ffd82463b4"),
        new("large-v3-turbo", 1600, "4af2b29d7ec73d781377bfd1758ca957a807e941")
    ];

    /// <summary>The one that's suggested; good enough for clips, and small enough to fetch without asking twice.</summary>
    public static SpeechModel Default => All[1];

    /// <summary>The model called this; the default when it isn't one we know.</summary>
    public static SpeechModel Named(string name) => All.FirstOrDefault(m => m.Name == name) ?? Default;

    /// <summary>The file it's saved as.</summary>
    public string FileName => $"ggml-{Name}.bin";

    /// <summary>Where it's downloaded from.</summary>
    public Uri Address => new($"https://huggingface.co/ggerganov/whisper.cpp/resolve/main/{FileName}");
}
