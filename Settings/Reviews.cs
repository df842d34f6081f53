/*
 * Holds the review feature's shared state: a sent flag read from the installation file and the
 * draft the window keeps between openings. MarkSent records a send, empties the draft and raises
 * Changed. Language turns the app culture into a catalogue code and falls back to English. The
 * transport can be replaced inside the assembly, and the default one logs and then throws.
 */
using System.Linq;
using System.Net.Http;
using TorveTra.Core;
using TorveTra.Foundation;
using Strings = TorveTra.Resources.Strings;

namespace TorveTra.Settings;

/// <summary>The review window: how it opens, what language it speaks,
/// and what happened to the last draft.</summary>
public static class Reviews
{
    /// <summary>What we send about.</summary>
    public const string Product = "studio";

    /// <summary>Always linux on this build.</summary>
    public const string Platform = "linux";

    /// <summary>What this installation remembers, such as whether a review was sent.</summary>
    public static InstallationStore Installation { get; } =
        InstallationStore.At(Paths.Path("installation.json"));

    /// <summary>
    /// The default never sends anything and always throws HttpRequestException, so callers must
    /// treat that as a failed send.
    /// </summary>
    internal static IReviewTransport Transport { get; set; } = new OfflineTransport();

    /// <summary>Says something changed, so the window can let go of a review it still held.</summary>
    public static event Action? Changed;
    /// <summary>True once a review arrived and this installation will not ask again.</summary>
    public static bool Sent => Installation.ReviewSent;
    /// <summary>The button's words, depending on whether a review was sent.</summary>
    public static string CommandTitle => Sent ? Strings.Review_Sent : Strings.Review_Command;

    /// <summary>The words and the address the window keeps so
    /// closing and reopening still shows them.</summary>
    internal static ReviewDraft Draft { get; set; } = ReviewDraft.Default;

    /// <summary>A review was sent from this installation.</summary>
    internal static void MarkSent()
    {
        // The flag is set before Changed fires, so listeners already see the sent state in Sent
        // and CommandTitle.
        Installation.ReviewSent = true;
        // Empties the kept draft, so reopening the window shows nothing left to send.
        Draft = new ReviewDraft(0, "", "");
        Changed?.Invoke();
    }

    /// <summary>The language a review should be read in, according to
    /// the catalogue on this computer; it falls back to English rather
    /// than asking the user to find anything.</summary>
    public static string Language()
    {
        var culture = AppLanguage.Current;
        foreach (var language in AppLanguage.Languages)
        {
            // The exact match ignores case, so "EN" would match "en".
            if (string.Equals(culture.Name, language.Code, StringComparison.OrdinalIgnoreCase))
                return language.Code;
        }

        // Walks up the parent chain. The invariant culture's empty Name ends the loop. For
        // example, "de-AT" falls back to a "de" entry if one exists, and otherwise reaches
        // invariant and returns "en".
        while (!string.IsNullOrEmpty(culture.Name))
        {
            if (culture.Name is "zh-CN" or "zh-SG")
                return "zh-Hans";
            if (culture.Name is "zh-TW" or "zh-HK" or "zh-MO")
                return "zh-Hant";
            // One catalogue speaks for every region's own writing of the language.
            if (culture.Name.StartsWith("pt", StringComparison.Ordinal))
                return "pt-BR";
            // This match is case-sensitive. With no match, FirstOrDefault yields a default entry
            // whose Code is null, which the next line tests.
            var family = AppLanguage.Languages.FirstOrDefault(l => l.Code == culture.TwoLetterISOLanguageName);
            if (family.Code is not null)
                return family.Code;
            culture = culture.Parent;
        }

        return "en";
    }

    /// <summary>Stands in when nothing can be sent; it only logs.</summary>
    private sealed class OfflineTransport : IReviewTransport
    {
        public Task<(int Status, string Body)> PostJsonAsync(Uri address, string json,
            CancellationToken cancel)
        {
            Log.Write("Review not sent (offline): " + json);
            // The method is not async, so the exception leaves the call itself instead of coming
            // back in a faulted task.
            throw new HttpRequestException("offline");
        }
    }
}
