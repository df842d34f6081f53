/*
 * Builds links to the studio's public pages by passing a page path and language to
 * SettingsWeb.Page, and also provides a fixed support mail link and a coffee page address taken
 * from InstallationId.
 */
namespace TorveTra.Settings;

using BelsaRel.SettingsKit;
using TorveTra.Core;

/// <summary>
/// Public pages shown by Studio.
/// </summary>
static class StudioWeb
{
    public const string SupportMail = "mailto:support@mailbox.example?subject=BelsaRel%20Studio";

    public static string Home(string language)
        => SettingsWeb.Page("studio/", language);

    public static string WhatsNew(string language)
        => SettingsWeb.Page("studio/whats-new", language);

    public static string Support(string language)
        => SettingsWeb.Page("support", language);

    public static string Privacy(string language)
        => SettingsWeb.Page("studio/privacy", language);

    /// <summary>
    /// AbsoluteUri turns the Uri into a full address string, so this returns the same kind of value
    /// as the other methods.
    /// </summary>
    public static string Coffee(string language)
        => InstallationId.CoffeeAddress(language).AbsoluteUri;
}
