using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TorveTra.Core;

/// <summary>What the review form holds: the stars, the name and the words.</summary>
public sealed record ReviewDraft(int Rating, string Name, string Text)
{
    public static ReviewDraft Default { get; } = new(0, "", "");
}

/// <summary>What a review must be before it is sent.</summary>
public static partial class ReviewRules
{
    public const int MinimumText = 20;
    public const int MaximumText = 800;
    public const int MaximumName = 120;

    /// <summary>The text as it is sent: trimmed, with runs of blank lines made one.</summary>
    public static string CleanText(string text) => BlankLines().Replace(text.Trim(), "\n\n");

    /// <summary>Characters as a reader counts them.</summary>
    public static int Length(string text) => new StringInfo(text).LengthInTextElements;

    /// <summary>The first field that breaks the rules ("rating", "name", "text"), or null.</summary>
    public static string? InvalidField(ReviewDraft draft)
    {
        if (draft.Rating is < 1 or > 5)
            return "rating";
        if (Length(draft.Name.Trim()) > MaximumName)
            return "name";
        int length = Length(CleanText(draft.Text));
        return length is < MinimumText or > MaximumText ? "text" : null;
    }

    [GeneratedRegex(@"(\r?\n[ \t]*){3,}")]
    private static partial Regex BlankLines();
}

/// <summary>A review as the server takes it.</summary>
public sealed record ReviewRequest(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("app")] string App,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("version")] string Version,
    [property: JsonPropertyName("os")] string Os,
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("rating")] int Rating,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("text")] string Text)
{
    public static ReviewRequest From(ReviewDraft draft, string id, string app, string platform, string version,
        string os, string language) =>
        new(id, app, platform, version, os, language, draft.Rating, draft.Name.Trim(), ReviewRules.CleanText(draft.Text));

    public string ToJson() => JsonSerializer.Serialize(this);
}

/// <summary>How a send ended; <see cref="Field"/> names the field the server refused.</summary>
public sealed record ReviewResult(ReviewOutcome Outcome, string? Field = null)
{
    /// <summary>The server has a review from this installation, from this send or an earlier one.</summary>
    public bool CountsAsSent => Outcome is ReviewOutcome.Sent or ReviewOutcome.AlreadySent;
}

/// <summary>Sends a review and reads the server's answer.</summary>
public sealed class ReviewClient(IReviewTransport transport)
{
    public static Uri Endpoint => ServerSetting.Address("api/v1/reviews", "https://reviews.example/api/v1/reviews");

    public async Task<ReviewResult> SendAsync(ReviewRequest request, CancellationToken cancel = default)
    {
        try
        {
            (int status, string body) = await transport.PostJsonAsync(Endpoint, request.ToJson(), cancel);
            return status switch
            {
                200 or 201 or 204 => new(ReviewOutcome.Sent),
                409 => new(ReviewOutcome.AlreadySent),
                400 or 422 => new(ReviewOutcome.Invalid, Field(body)),
                _ => new(ReviewOutcome.TryLater),
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return new(ReviewOutcome.TryLater);
        }
    }

    /// <summary>The refused field the server names in <c>{"field": "text"}</c>.</summary>
    private static string? Field(string body)
    {
        try
        {
            return JsonDocument.Parse(body).RootElement.TryGetProperty("field", out JsonElement field)
                ? field.GetString() : null;
        }
        catch (JsonException) { return null; }
    }
}
