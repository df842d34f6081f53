using System.Globalization;
using System.Text.Json.Serialization;

namespace TorveTra.Core;

/// <summary>One YouTube chapter: where a section of the recording begins, and its title.</summary>
public sealed record Chapter
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Seconds into the recording on the raw timeline.</summary>
    [JsonPropertyName("time")]
    public double Time { get; set; }

    [JsonPropertyName("title")]
    public string Title { get; set; }

    public Chapter() => Title = "";

    public Chapter(double time, string title, Guid? id = null)
    {
        Time = time;
        Title = title;
        if (id is { } guid)
        {
            Id = guid;
        }
    }
}

public static class Chapters
{
    /// <summary>The shortest chapter YouTube accepts, in seconds.</summary>
    public const double Shortest = 10;

    /// <summary>The fewest chapters YouTube accepts at all.</summary>
    public const int Fewest = 3;

    /// <summary>The chapters resolved onto the export timeline: their times mapped
    /// through the edits, a chapter whose moment was cut away dropped, and sorted. A first
    /// chapter starting later than ten seconds gets an introduction at the start ahead of it;
    /// otherwise the first chapter is moved to the start.</summary>
    public static List<Chapter> OutputChapters(IEnumerable<Chapter> chapters, EditMap edits)
    {
        var output = chapters.Where(c => edits.ContainsSource(c.Time))
            .Select(c => new Chapter(edits.OutputTime(c.Time), c.Title, c.Id))
            .OrderBy(c => c.Time)
            .ToList();
        if (output.Count > 0 && output[0].Time > Shortest)
        {
            output.Insert(0, new Chapter(0, CoreText.Introduction));
        }
        else if (output.Count > 0)
        {
            output[0].Time = 0; // YouTube's framing: the first chapter is the start.
        }
        return output;
    }

    /// <summary>The text YouTube reads as chapters: a timestamp and a title a line apiece.</summary>
    public static string YouTubeText(IEnumerable<Chapter> chapters)
    {
        return string.Join("\n", chapters.Select(c => $"{Timestamp(c.Time)} {c.Title.Trim()}"));
    }

    /// <summary>A YouTube chapter timestamp, h:mm:ss or m:ss at the seconds' own floor.</summary>
    public static string Timestamp(double seconds)
    {
        int total = (int)Math.Floor(Math.Max(seconds, 0));
        int hours = total / 3600, minutes = (total / 60) % 60, secs = total % 60;
        return hours > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}", hours, minutes, secs)
            : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}", minutes, secs);
    }

    /// <summary>The reason YouTube's rules would turn the output's chapters away in its
    /// description — too few of them, or one too short — or null where they hold.</summary>
    public static string? YouTubeProblem(IReadOnlyList<Chapter> chapters, double duration)
    {
        if (chapters.Count == 0)
        {
            return null;
        }
        if (chapters.Count < Fewest)
        {
            return CoreText.YouTubeFewChapters;
        }
        var ends = chapters.Skip(1).Select(c => c.Time).Append(duration).ToList();
        for (int i = 0; i < chapters.Count; i++)
        {
            if (ends[i] - chapters[i].Time < Shortest)
            {
                return CoreText.YouTubeShortChapters;
            }
        }
        return null;
    }
}
