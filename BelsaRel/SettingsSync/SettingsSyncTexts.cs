/*
 * Serves localized strings for the settings-sync card and folder picker from a table keyed first
 * by text name, then by language code. Text resolves one entry by walking the requested culture,
 * or the current UI culture, up its parent chain, with mappings for Chinese regions and any
 * Portuguese variant, and falls back to English. The named properties call Text on every read, so
 * they follow the current UI culture instead of caching a value. LastSyncedAt fills the LastSynced
 * template with a time that leaves out the date when it is today.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace BelsaRel.SettingsSync;

/// <summary>
/// Settings Sync settings card and picker text. Every language ships with the app.
/// </summary>
public static class SettingsSyncTexts
{
    /// <summary>
    /// Lists the eleven language codes used as keys in every table of All, in the same order.
    /// </summary>
    public static readonly string[] Languages =
    {
        "en", "de", "fr", "es", "it", "pt-BR", "ja", "ko", "zh-Hans", "zh-Hant", "el",
    };

    /// <summary>
    /// The outer key is the name passed to Text; the inner key is a culture name or one of the
    /// zh-Hans, zh-Hant and pt-BR codes that the mappings in Text look up. LastSynced and
    /// AlreadyInFolder hold a {0} placeholder and must go through string.Format; the rest are plain
    /// text. Keys use the default case-sensitive comparer, so they must match culture names
    /// exactly, such as pt-BR.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> All = new Dictionary<string, IReadOnlyDictionary<string, string>>
    {
        ["Group"] = new Dictionary<string, string>
        {
            ["en"] = "Sync Settings",
            ["de"] = "Einstellungen synchronisieren",
            ["fr"] = "Synchroniser les réglages",
            ["es"] = "Sincronizar ajustes",
            ["it"] = "Sincronizza impostazioni",
            ["pt-BR"] = "Sincronizar Ajustes",
            ["ja"] = "設定を同期",
            ["ko"] = "설정 동기화",
            ["zh-Hans"] = "同步设置",
            ["zh-Hant"] = "同步設定",
            ["el"] = "Συγχρονισμός ρυθμίσεων",
        },
        ["Toggle"] = new Dictionary<string, string>
        {
            ["en"] = "Keep settings in a folder",
            ["de"] = "Einstellungen in einem Ordner aufbewahren",
            ["fr"] = "Conserver les réglages dans un dossier",
            ["es"] = "Guardar los ajustes en una carpeta",
            ["it"] = "Conserva le impostazioni in una cartella",
            ["pt-BR"] = "Manter os ajustes em uma pasta",
            ["ja"] = "設定をフォルダに保存",
            ["ko"] = "설정을 폴더에 보관",
            ["zh-Hans"] = "将设置保存在文件夹中",
            ["zh-Hant"] = "將設定保存在檔案夾中",
            ["el"] = "Διατήρηση ρυθμίσεων σε φάκελο",
        },
        ["Folder"] = new Dictionary<string, string>
        {
            ["en"] = "Folder",
            ["de"] = "Ordner",
            ["fr"] = "Dossier",
            ["es"] = "Carpeta",
            ["it"] = "Cartella",
            ["pt-BR"] = "Pasta",
            ["ja"] = "フォルダ",
            ["ko"] = "폴더",
            ["zh-Hans"] = "文件夹",
            ["zh-Hant"] = "檔案夾",
            ["el"] = "Φάκελος",
        },
        ["Choose"] = new Dictionary<string, string>
        {
            ["en"] = "Choose…",
            ["de"] = "Auswählen …",
            ["fr"] = "Choisir…",
            ["es"] = "Elegir…",
            ["it"] = "Scegli…",
            ["pt-BR"] = "Escolher…",
            ["ja"] = "選択…",
            ["ko"] = "선택…",
            ["zh-Hans"] = "选取…",
            ["zh-Hant"] = "選擇⋯",
            ["el"] = "Επιλογή…",
        },
        ["SyncNow"] = new Dictionary<string, string>
        {
            ["en"] = "Sync Now",
            ["de"] = "Jetzt synchronisieren",
            ["fr"] = "Synchroniser maintenant",
            ["es"] = "Sincronizar ahora",
            ["it"] = "Sincronizza ora",
            ["pt-BR"] = "Sincronizar Agora",
            ["ja"] = "今すぐ同期",
            ["ko"] = "지금 동기화",
            ["zh-Hans"] = "立即同步",
            ["zh-Hant"] = "立即同步",
            ["el"] = "Συγχρονισμός τώρα",
        },
        ["Explanation"] = new Dictionary<string, string>
        {
            ["en"] = "Use a folder in Nextcloud, OneDrive or Dropbox to use the same settings on your other computers. The newest change wins.",
            ["de"] = "Verwende einen Ordner in Nextcloud, OneDrive oder Dropbox, um dieselben Einstellungen auf deinen anderen Computern zu nutzen. Die neueste Änderung gilt.",
            ["fr"] = "Utilisez un dossier dans Nextcloud, OneDrive ou Dropbox pour retrouver les mêmes réglages sur vos autres ordinateurs. La modification la plus récente l’emporte.",
            ["es"] = "Usa una carpeta de Nextcloud, OneDrive o Dropbox para tener los mismos ajustes en tus otros ordenadores. Gana el cambio más reciente.",
            ["it"] = "Usa una cartella in Nextcloud, OneDrive o Dropbox per avere le stesse impostazioni sugli altri computer. Vale la modifica più recente.",
            ["pt-BR"] = "Use uma pasta no Nextcloud, OneDrive ou Dropbox para ter os mesmos ajustes nos seus outros computadores. A alteração mais recente prevalece.",
            ["ja"] = "Nextcloud、OneDrive、Dropbox のフォルダを使うと、ほかのコンピュータでも同じ設定を使えます。最新の変更が優先されます。",
            ["ko"] = "Nextcloud, OneDrive 또는 Dropbox의 폴더를 사용하면 다른 컴퓨터에서도 같은 설정을 사용할 수 있습니다. 가장 최근의 변경 사항이 적용됩니다.",
            ["zh-Hans"] = "使用 Nextcloud、OneDrive 或 Dropbox 中的文件夹，即可在你的其他电脑上使用相同的设置。以最新的更改为准。",
            ["zh-Hant"] = "使用 Nextcloud、OneDrive 或 Dropbox 中的檔案夾，即可在你的其他電腦上使用相同的設定。以最新的變更為準。",
            ["el"] = "Χρησιμοποιήστε έναν φάκελο στο Nextcloud, το OneDrive ή το Dropbox για να έχετε τις ίδιες ρυθμίσεις και στους άλλους υπολογιστές σας. Ισχύει η πιο πρόσφατη αλλαγή.",
        },
        ["LastSynced"] = new Dictionary<string, string>
        {
            ["en"] = "Last synced {0}",
            ["de"] = "Zuletzt synchronisiert: {0}",
            ["fr"] = "Dernière synchronisation : {0}",
            ["es"] = "Última sincronización: {0}",
            ["it"] = "Ultima sincronizzazione: {0}",
            ["pt-BR"] = "Última sincronização: {0}",
            ["ja"] = "最終同期：{0}",
            ["ko"] = "마지막 동기화: {0}",
            ["zh-Hans"] = "上次同步：{0}",
            ["zh-Hant"] = "上次同步：{0}",
            ["el"] = "Τελευταίος συγχρονισμός: {0}",
        },
        ["Waiting"] = new Dictionary<string, string>
        {
            ["en"] = "Waiting for the folder",
            ["de"] = "Warten auf den Ordner",
            ["fr"] = "En attente du dossier",
            ["es"] = "Esperando la carpeta",
            ["it"] = "In attesa della cartella",
            ["pt-BR"] = "Aguardando a pasta",
            ["ja"] = "フォルダを待機中",
            ["ko"] = "폴더를 기다리는 중",
            ["zh-Hans"] = "正在等待文件夹",
            ["zh-Hant"] = "正在等待檔案夾",
            ["el"] = "Αναμονή για τον φάκελο",
        },
        ["Invalid"] = new Dictionary<string, string>
        {
            ["en"] = "Couldn't read the settings in the folder",
            ["de"] = "Die Einstellungen im Ordner konnten nicht gelesen werden",
            ["fr"] = "Impossible de lire les réglages du dossier",
            ["es"] = "No se han podido leer los ajustes de la carpeta",
            ["it"] = "Impossibile leggere le impostazioni nella cartella",
            ["pt-BR"] = "Não foi possível ler os ajustes da pasta",
            ["ja"] = "フォルダ内の設定を読み込めませんでした",
            ["ko"] = "폴더의 설정을 읽을 수 없습니다",
            ["zh-Hans"] = "无法读取文件夹中的设置",
            ["zh-Hant"] = "無法讀取檔案夾中的設定",
            ["el"] = "Δεν ήταν δυνατή η ανάγνωση των ρυθμίσεων στον φάκελο",
        },
        ["AlreadyInFolder"] = new Dictionary<string, string>
        {
            ["en"] = "Settings for {0} are already in this folder.",
            ["de"] = "In diesem Ordner sind bereits Einstellungen für {0}.",
            ["fr"] = "Ce dossier contient déjà des réglages pour {0}.",
            ["es"] = "Esta carpeta ya contiene ajustes de {0}.",
            ["it"] = "Questa cartella contiene già le impostazioni di {0}.",
            ["pt-BR"] = "Esta pasta já contém ajustes do {0}.",
            ["ja"] = "このフォルダにはすでに {0} の設定があります。",
            ["ko"] = "이 폴더에 이미 {0} 설정이 있습니다.",
            ["zh-Hans"] = "此文件夹中已有 {0} 的设置。",
            ["zh-Hant"] = "此檔案夾中已有 {0} 的設定。",
            ["el"] = "Οι ρυθμίσεις για το {0} υπάρχουν ήδη σε αυτόν τον φάκελο.",
        },
        ["UseFolderSettings"] = new Dictionary<string, string>
        {
            ["en"] = "Use Folder Settings",
            ["de"] = "Einstellungen aus dem Ordner verwenden",
            ["fr"] = "Utiliser les réglages du dossier",
            ["es"] = "Usar los ajustes de la carpeta",
            ["it"] = "Usa le impostazioni della cartella",
            ["pt-BR"] = "Usar Ajustes da Pasta",
            ["ja"] = "フォルダの設定を使用",
            ["ko"] = "폴더 설정 사용",
            ["zh-Hans"] = "使用文件夹中的设置",
            ["zh-Hant"] = "使用檔案夾中的設定",
            ["el"] = "Χρήση ρυθμίσεων φακέλου",
        },
        ["UseThisComputersSettings"] = new Dictionary<string, string>
        {
            ["en"] = "Use This Computer's Settings",
            ["de"] = "Einstellungen dieses Computers verwenden",
            ["fr"] = "Utiliser les réglages de cet ordinateur",
            ["es"] = "Usar los ajustes de este ordenador",
            ["it"] = "Usa le impostazioni di questo computer",
            ["pt-BR"] = "Usar Ajustes deste Computador",
            ["ja"] = "このコンピュータの設定を使用",
            ["ko"] = "이 컴퓨터의 설정 사용",
            ["zh-Hans"] = "使用这台电脑的设置",
            ["zh-Hant"] = "使用這部電腦的設定",
            ["el"] = "Χρήση ρυθμίσεων αυτού του υπολογιστή",
        },
        ["ChooseFoldersOnThisComputer"] = new Dictionary<string, string>
        {
            ["en"] = "Choose the folders on this computer",
            ["de"] = "Ordner auf diesem Computer auswählen",
            ["fr"] = "Choisissez les dossiers sur cet ordinateur",
            ["es"] = "Elige las carpetas de este ordenador",
            ["it"] = "Scegli le cartelle su questo computer",
            ["pt-BR"] = "Escolha as pastas deste computador",
            ["ja"] = "このコンピュータのフォルダを選択してください",
            ["ko"] = "이 컴퓨터의 폴더를 선택하세요",
            ["zh-Hans"] = "选择这台电脑上的文件夹",
            ["zh-Hant"] = "選擇這部電腦上的檔案夾",
            ["el"] = "Επιλέξτε τους φακέλους σε αυτόν τον υπολογιστή",
        },
        ["UseThisFolder"] = new Dictionary<string, string>
        {
            ["en"] = "Use This Folder",
            ["de"] = "Diesen Ordner verwenden",
            ["fr"] = "Utiliser ce dossier",
            ["es"] = "Usar esta carpeta",
            ["it"] = "Usa questa cartella",
            ["pt-BR"] = "Usar Esta Pasta",
            ["ja"] = "このフォルダを使用",
            ["ko"] = "이 폴더 사용",
            ["zh-Hans"] = "使用此文件夹",
            ["zh-Hant"] = "使用此檔案夾",
            ["el"] = "Χρήση αυτού του φακέλου",
        },
        ["PickerMessage"] = new Dictionary<string, string>
        {
            ["en"] = "Choose a folder in Nextcloud, OneDrive or Dropbox. The settings go into its BelsaRel Settings folder.",
            ["de"] = "Wähle einen Ordner in Nextcloud, OneDrive oder Dropbox. Die Einstellungen kommen in seinen Ordner „BelsaRel Settings“.",
            ["fr"] = "Choisissez un dossier dans Nextcloud, OneDrive ou Dropbox. Les réglages sont placés dans son dossier « BelsaRel Settings ».",
            ["es"] = "Elige una carpeta de Nextcloud, OneDrive o Dropbox. Los ajustes se guardan en su carpeta “BelsaRel Settings”.",
            ["it"] = "Scegli una cartella in Nextcloud, OneDrive o Dropbox. Le impostazioni vanno nella sua cartella “BelsaRel Settings”.",
            ["pt-BR"] = "Escolha uma pasta no Nextcloud, OneDrive ou Dropbox. Os ajustes ficam na pasta “BelsaRel Settings” dentro dela.",
            ["ja"] = "Nextcloud、OneDrive、Dropbox のフォルダを選択してください。設定はその中の「BelsaRel Settings」フォルダに保存されます。",
            ["ko"] = "Nextcloud, OneDrive 또는 Dropbox의 폴더를 선택하세요. 설정은 그 안의 ‘BelsaRel Settings’ 폴더에 저장됩니다.",
            ["zh-Hans"] = "选择 Nextcloud、OneDrive 或 Dropbox 中的文件夹。设置会存放在其中的“BelsaRel Settings”文件夹里。",
            ["zh-Hant"] = "選擇 Nextcloud、OneDrive 或 Dropbox 中的檔案夾。設定會存放在其中的「BelsaRel Settings」檔案夾裡。",
            ["el"] = "Επιλέξτε έναν φάκελο στο Nextcloud, το OneDrive ή το Dropbox. Οι ρυθμίσεις μπαίνουν στον φάκελό του BelsaRel Settings.",
        },
    };

    /// <summary>
    /// Each property looks its text up again on every read using the current UI culture, so
    /// switching that culture while running changes the result without any reset.
    /// </summary>
    public static string Group => Text("Group");
    public static string Toggle => Text("Toggle");
    public static string Folder => Text("Folder");
    public static string Choose => Text("Choose");
    public static string SyncNow => Text("SyncNow");
    public static string Explanation => Text("Explanation");
    /// <summary>
    /// Returns the raw template with its {0}; LastSyncedAt fills it with a formatted time.
    /// </summary>
    public static string LastSynced => Text("LastSynced");
    public static string Waiting => Text("Waiting");
    public static string Invalid => Text("Invalid");
    /// <summary>
    /// Template with {0}, which the caller must fill through string.Format.
    /// </summary>
    public static string AlreadyInFolder => Text("AlreadyInFolder");
    public static string UseFolderSettings => Text("UseFolderSettings");
    public static string UseThisComputersSettings => Text("UseThisComputersSettings");
    public static string ChooseFoldersOnThisComputer => Text("ChooseFoldersOnThisComputer");
    public static string UseThisFolder => Text("UseThisFolder");
    public static string PickerMessage => Text("PickerMessage");

    /// <summary>
    /// Builds the full last-synced line. now is a parameter rather than read from the clock, and
    /// only its local calendar date is used, to decide whether to leave out the date. One culture
    /// picks both the template language and the date and time formats.
    /// </summary>
    public static string LastSyncedAt(DateTimeOffset when, DateTimeOffset now, CultureInfo? culture = null)
    {
        // Defaults to the UI culture, so the date and time patterns come from the interface
        // language rather than from CurrentCulture.
        culture ??= CultureInfo.CurrentUICulture;
        // Converts to the machine's local time zone so the time shown and the same-day test match
        // the user's clock, whatever offset when carries.
        DateTimeOffset local = when.ToLocalTime();
        // Compares calendar dates, not elapsed hours: a sync at 23:50 seen at 00:10 the next day
        // gets its date added although only twenty minutes passed. In en-US a same-day sync at
        // 9:05 gives 9:05 AM; otherwise the short date, a space, then 9:05 AM.
        string time = local.Date == now.ToLocalTime().Date
            ? local.ToString("t", culture)
            : local.ToString("d", culture) + " " + local.ToString("t", culture);
        // Fetches the template for the same culture directly instead of through the LastSynced
        // property, which would use the current UI culture even when a culture was passed in.
        return string.Format(culture, Text("LastSynced", culture), time);
    }

    /// <summary>
    /// Looks up the text with the given name for a culture, defaulting to the current UI culture.
    /// An unknown name throws KeyNotFoundException from the All lookup before any culture is
    /// examined.
    /// </summary>
    public static string Text(string name, CultureInfo? culture = null)
    {
        IReadOnlyDictionary<string, string> table = All[name];
        // Walks from the culture to its parents, for example de-AT then de, and stops at the
        // invariant culture, whose Name is empty; that check is what ends the loop, since the
        // invariant culture is its own parent.
        for (CultureInfo current = culture ?? CultureInfo.CurrentUICulture;
            !string.IsNullOrEmpty(current.Name);
            current = current.Parent)
        {
            // An exact culture name wins over the mappings below at every level of the walk.
            if (table.TryGetValue(current.Name, out string? exact)) return exact;
            // Regional Simplified Chinese names map to zh-Hans, so zh-CN returns the zh-Hans entry
            // at the first step without climbing to a parent.
            if (current.Name is "zh-CN" or "zh-SG" && table.TryGetValue("zh-Hans", out string? simple)) return simple;
            // zh-TW, zh-HK and zh-MO take the zh-Hant entry the same way, so those readers get
            // Traditional text instead of Simplified or English.
            if (current.Name is "zh-TW" or "zh-HK" or "zh-MO" && table.TryGetValue("zh-Hant", out string? traditional)) return traditional;
            // Any name starting with pt, including pt-PT and the neutral pt, gets the pt-BR text,
            // the only Portuguese entry; the ordinal check is case-sensitive. Because exact
            // matches come first, adding a pt-PT entry would make pt-PT use it while other
            // Portuguese names still get pt-BR.
            if (current.Name.StartsWith("pt", System.StringComparison.Ordinal) && table.TryGetValue("pt-BR", out string? portuguese)) return portuguese;
        }
        // Reached for the invariant culture and for any language without an entry, such as sv-SE
        // once sv also misses; every table therefore needs an en entry, or this throws.
        return table["en"];
    }
}
