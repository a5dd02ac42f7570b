/*
 * Maps a language tag to one of the table's fourteen languages and returns that language's two
 * texts, the forbidden one and the unsupported one, as a JSON object. Language normalizes the tag:
 * Chinese is split by script or region, other tags are cut to their primary subtag, and anything
 * unknown falls back to English. For relies on Language always returning a table key.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Dratarel.SMap;

internal static class SMapSdkTexts {
    static readonly Dictionary<string, (string Forbidden, string Unsupported)> Table = new(StringComparer.Ordinal) {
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

    /// <summary> The table's language for a language tag, English when it has none. </summary>
    internal static string Language(string? tag) {
        // A null tag counts as English; lower-casing makes matching case-insensitive, and the
        // single-language keys in the table are already lower case. An underscore separates
        // subtags as a hyphen does, so "zh_TW" is read as "zh-tw".
        var lower = (tag ?? "en").ToLowerInvariant().Replace('_', '-');

        // Checked before the general zh test: zh-Hant and the TW, HK and MO regions map to
        // Traditional, so "zh-TW" gives "zh-Hant".
        if (lower.StartsWith("zh-hant", StringComparison.Ordinal) || lower.StartsWith("zh-tw", StringComparison.Ordinal)
            || lower.StartsWith("zh-hk", StringComparison.Ordinal) || lower.StartsWith("zh-mo", StringComparison.Ordinal))
            return "zh-Hant";

        // Any other Chinese tag, for example "zh-CN" or plain "zh", maps to Simplified.
        if (lower.StartsWith("zh", StringComparison.Ordinal)) return "zh-Hans";

        // The primary subtag ends at the first hyphen or underscore: "pt-BR" gives "pt", "sr_Latn"
        // gives "sr", and "ja" or "" is not in the table and gives "en".
        var primary = lower.Split('-', '_')[0];
        return Table.ContainsKey(primary) ? primary : "en";
    }

    internal static JsonObject For(string? tag) {
        // Language only returns table keys, so this lookup does not throw.
        var (forbidden, unsupported) = Table[Language(tag)];
        return new JsonObject { ["forbidden"] = forbidden, ["unsupported"] = unsupported };
    }
}
