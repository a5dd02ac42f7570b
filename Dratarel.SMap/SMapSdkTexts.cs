using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

/// <summary>
/// SDK own display strings (forbidden = Limitation, NoWebGL2 = Unsupported). Tables resolved by language.
/// **Important:** Unknown languages fall back to English (none return empty strings).
/// </summary>
internal static class SMapSdkTexts
{
    private static readonly Dictionary<string, (string Forbidden, string NoWebGL2)> Table = new(StringComparer.Ordinal)
    {
        ["en"] = ("The map cannot be shown in this app.", "This device cannot show the map."),
        ["zh-Hans"] = ("此应用无法显示地图。", "此设备无法显示地图。"),
        ["zh-Hant"] = ("此應用程式無法顯示地圖。", "此裝置無法顯示地圖。"),
        ["de"] = ("Die Karte kann in dieser App nicht angezeigt werden.", "Dieses Gerät kann die Karte nicht anzeigen."),
        ["es"] = ("El mapa no se puede mostrar en esta aplicación.", "Este dispositivo no puede mostrar el mapa."),
        ["fr"] = ("La carte ne peut pas être affichée dans cette application.", "Cet appareil ne peut pas afficher la carte."),
        ["it"] = ("La mappa non può essere visualizzata in questa app.", "Questo dispositivo non può visualizzare la mappa."),
        ["nl"] = ("De kaart kan in deze app niet worden weergegeven.", "Dit apparaat kan de kaart niet weergeven."),
        ["pt"] = ("O mapa não pode ser apresentado nesta aplicação.", "Este dispositivo não consegue apresentar o mapa."),
        ["sr"] = ("Mapa ne može da se prikaže u ovoj aplikaciji.", "Ovaj uređaj ne može da prikaže mapu."),
        ["hu"] = ("A térkép ebben az alkalmazásban nem jeleníthető meg.", "Ez az eszköz nem tudja megjeleníteni a térképet."),
        ["pl"] = ("Nie można wyświetlić mapy w tej aplikacji.", "To urządzenie nie może wyświetlić mapy."),
        ["sk"] = ("Mapu nie je možné zobraziť v tejto aplikácii.", "Toto zariadenie nedokáže zobraziť mapu."),
        ["cs"] = ("Mapu nelze v této aplikaci zobrazit.", "Toto zařízení nedokáže zobrazit mapu."),
    };

    /// <summary>BCP-47 tag → table language. **Important:** Regions (zh-TW/PT-BR) also map; unknown languages fall back to English.</summary>
    internal static string Language(string? tag)
    {
        // A null tag is treated as English. Lower-casing makes matching case-insensitive, so
        // "ZH-TW" and "pt-BR" match. An underscore separates subtags as a hyphen does, so
        // "zh_TW" is read as "zh-tw".
        var t = (tag ?? "en").ToLowerInvariant().Replace('_', '-');
        // Traditional Chinese is chosen by script or by region (Taiwan, Hong Kong, Macau) before
        // the general "zh" check, which would otherwise catch them.
        if (t.StartsWith("zh-hant", StringComparison.Ordinal) || t.StartsWith("zh-tw", StringComparison.Ordinal)
            || t.StartsWith("zh-hk", StringComparison.Ordinal) || t.StartsWith("zh-mo", StringComparison.Ordinal))
        {
            return "zh-Hant";
        }

        // Any other Chinese tag, including "zh" alone or "zh-CN", falls back to Simplified.
        if (t.StartsWith("zh", StringComparison.Ordinal))
            return "zh-Hans";
        // Both hyphen and underscore separate the subtag, so "pt_BR" and "pt-BR" both map to "pt".
        // An empty tag yields "" and falls back to "en".
        var lang = t.Split('-', '_')[0];
        return Table.ContainsKey(lang) ? lang : "en";
    }

    internal static JsonObject For(string? tag)
    {
        // Language always returns a key in Table, so the lookup cannot throw.
        var (forbidden, noWebGL2) = Table[Language(tag)];
        // The NoWebGL2 text is published under the key "unsupported", not under its own name.
        return new JsonObject { ["forbidden"] = forbidden, ["unsupported"] = noWebGL2 };
    }
}
