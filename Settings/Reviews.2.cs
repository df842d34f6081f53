using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TorveTra.Core;
using TorveTra.Foundation;
using TorveTra.Resources;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace TorveTra.Settings;

/// <summary>Asks for a review once. The answer is sent only after the
/// person writes and confirms one; closing the window sends nothing.</summary>
public static class Reviews
{
    public const string Product = "studio";
    public const string Platform = "linux";

    public static InstallationStore Installation { get; } = new();

    /// <summary>What the review is sent through.</summary>
    internal static IReviewTransport? Transport { get; set; }

    public static bool Sent => Installation.ReviewSent;

    /// <summary>What the menu shows: the invitation while no review has
    /// gone in, a thank-you afterwards.</summary>
    public static string CommandTitle => Sent ? Strings.Review_Sent : Strings.Review_Command;

    /// <summary>Raised after a review goes in, so a menu that reads
    /// <see cref="CommandTitle"/> can rebuild.</summary>
    public static event Action? Changed;

    /// <summary>What the window held when it last closed without a send,
    /// so a person who closes rather than sending and comes back finds
    /// their writing there. Memory only.</summary>
    internal static ReviewDraft Draft { get; set; } = new(0, "", "");

    /// <summary>Marks a review as sent.</summary>
    internal static void MarkSent()
    {
        Installation.ReviewSent = true;
        Draft = new ReviewDraft(0, "", "");
        Changed?.Invoke();
    }

    /// <summary>The catalogue language closest to the current culture,
    /// in the form the server expects: a tag it stores, or <c>en</c> when
    /// nothing matched. Chinese is settled on the script.</summary>
    public static string Language()
    {
        var culture = AppLanguage.Current;
        foreach (var (tag, _) in AppLanguage.Languages)
            if (string.Equals(culture.Name, tag, StringComparison.OrdinalIgnoreCase))
                return tag;
        for (var walk = culture; !string.IsNullOrEmpty(walk.Name); walk = walk.Parent)
        {
            if (walk.Name is "zh-CN" or "zh-SG") return "zh-Hans";
            if (walk.Name is "zh-TW" or "zh-HK" or "zh-MO") return "zh-Hant";
            if (walk.Name.StartsWith("pt", StringComparison.Ordinal)) return "pt-BR";
            var match = AppLanguage.Languages.FirstOrDefault(
                l => l.Item1 == walk.TwoLetterISOLanguageName);
            if (match.Item1 != null) return match.Item1;
        }
        return "en";
    }

    /// <summary>A transport that sends nothing: it logs the request and
    /// fails as if the network were down.</summary>
    private sealed class OfflineTransport : IReviewTransport
    {
        public Task<(int Status, string Body)> PostJsonAsync(Uri address, string json,
            CancellationToken cancel)
        {
            Log.Write("Review not sent (offline): " + json);
            throw new System.Net.Http.HttpRequestException("offline");
        }
    }
}
