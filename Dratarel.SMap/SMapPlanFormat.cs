using System.Globalization;

namespace Dratarel.SMap;

/// <summary>
/// Distance, travel time and clock time, printed with the plan editor's words.
/// </summary>
public sealed class SMapPlanFormat
{
    private readonly IReadOnlyDictionary<string, string> texts;

    private readonly CultureInfo culture;

    /// <summary>A formatter for one language.</summary>
    /// <param name="language">A full language tag, for example <c>"sv-SE"</c>.</param>
    /// <param name="texts">The editing words, for example from <see cref="SMapPlanTexts.Texts"/>.</param>
    public SMapPlanFormat(string language, IReadOnlyDictionary<string, string> texts)
    {
        this.texts = texts ?? throw new ArgumentNullException(nameof(texts));
        this.culture = CultureFor(language);
    }

    private static CultureInfo CultureFor(string tag)
    {
        string language = SMapPlanTexts.Language(tag);
        // Bare "pt" and "sr" are pinned to Portugal and Latin script so number formatting does not
        // depend on the platform's neutral default.
        string name = language switch { "pt" => "pt-PT", "sr" => "sr-Latn", _ => language };
        try
        {
            return CultureInfo.GetCultureInfo(name);
        }
        catch (CultureNotFoundException)
        {
            // An unknown culture falls back to invariant formatting rather than failing
            // construction.
            return CultureInfo.InvariantCulture;
        }
    }

    private string Text(string key, string fallback) =>
        this.texts.TryGetValue(key, out string? value) ? value : fallback;

    /// <summary>A length, words and all: <c>12.3 km</c>.</summary>
    public string Distance(double meters)
    {
        // N1 keeps one decimal with the culture's grouping: 12345 m gives "12.3 km" in English.
        double kilometers = meters / 1000;
        return SMapPlanTexts.Fill(this.Text("km", "{d} km"), new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "d", kilometers.ToString("N1", this.culture) },
        });
    }

    /// <summary>A travel time, words and all: <c>1 h 32 min</c>, <c>45 min</c>.</summary>
    public string Time(double seconds)
    {
        // Rounding happens on whole minutes first, so 5970 s is 99.5 min, rounds to 100, and
        // prints "1 h 40 min".
        int total = (int)Math.Round(seconds / 60, MidpointRounding.AwayFromZero);
        int hours = total / 60;
        int minutes = total % 60;
        return hours > 0
            ? SMapPlanTexts.Fill(this.Text("hours", "{h} h {m} min"), new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "h", hours.ToString(CultureInfo.InvariantCulture) },
                { "m", minutes.ToString("00", CultureInfo.InvariantCulture) },
            })
            : SMapPlanTexts.Fill(this.Text("minutes", "{m} min"), new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "m", minutes.ToString(CultureInfo.InvariantCulture) },
            });
    }

    /// <summary>
    /// The <c>HH:mm</c> part of an ISO timestamp, or <c>""</c> when there is not one.
    /// </summary>
    public static string Clock(string? iso)
    {
        if (iso is null)
        {
            return "";
        }
        int split = iso.IndexOf('T');
        // Five characters must follow the "T" for HH:mm to exist.
        if (split < 0 || iso.Length < split + 6)
        {
            return "";
        }
        string clock = iso.Substring(split + 1, 5);
        for (int position = 0; position < 5; position++)
        {
            // Only shape is checked, so a value like "99:99" is still returned.
            if (position == 2 ? clock[position] != ':' : !char.IsDigit(clock[position]))
            {
                return "";
            }
        }
        return clock;
    }
}
