using System.Text.Json.Serialization;
using TorveTra.Resources;

namespace TorveTra.Guides;

/// <summary>
/// A capture turned into a document: the same material as a video, but cut into steps a person can
/// pause on and read without streaming anything.
/// </summary>
public sealed class Guide
{
    /// <summary>
    /// The on-disk format this build writes.
    /// </summary>
    public const int CurrentVersion = 1;

    /// <summary>
    /// What the guide came from.
    /// </summary>
    public string SourceName { get; set; }

    /// <summary>
    /// A title for a guide that was given none, built from the given date and time.
    /// </summary>
    public static string DefaultTitle(DateTime date)
    {
        return string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Guide_DefaultTitle, date.ToString("d", System.Globalization.CultureInfo.CurrentCulture) + " " + date.ToString("t", System.Globalization.CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// <see cref="Title"/>, trimmed, or the name for an untitled guide while it has none.
    /// </summary>
    [JsonIgnore]
    public string DisplayTitle
    {
        get
        {
            string title = Title.Trim();
            return title.Length > 0 ? title : Strings.Guide_Untitled;
        }
    }

    /// <summary>
    /// File names of the images the steps refer to (<see cref="GuideStep.Image"/>).
    /// </summary>
    [JsonIgnore]
    public HashSet<string> ReferencedImages
    {
        get
        {
            HashSet<string> names = new HashSet<string>();
            foreach (string name in Steps.Select(s => s.Image).OfType<string>())
            {
                names.Add(name);
            }
            return names;
        }
    }

    /// <summary>
    /// How many steps the guide has, in words.
    /// </summary>
    public static string StepsText(int count)
    {
        return count == 1 ? Strings.Guide_OneStep : string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.Guide_Steps, count);
    }

    /// <summary>
    /// An independent copy to edit: <see cref="GuideJson.Write"/> then <see cref="GuideJson.Read"/>, so the on-disk form alone decides what survives a copy.
    /// </summary>
    public Guide Clone()
    {
        return GuideJson.Read(GuideJson.Write(this));
    }

    public int Version { get; set; } = CurrentVersion;

    public Guid Id { get; set; } = Guid.NewGuid();

    public string Title { get; set; } = "";

    public string Introduction { get; set; } = "";

    public DateTimeOffset Created { get; set; } = DateTimeOffset.Now;

    /// <summary>
    /// The steps, in order.
    /// </summary>
    public List<GuideStep> Steps { get; set; } = new List<GuideStep>();

    public GuideBranding Branding { get; set; } = new GuideBranding();
}
