/*
 * Holds the settings an editor is built from: required credentials, an optional plan and query
 * fields, an endpoint, an HTTP handler, and a set of timeouts and limits, most with a default.
 * Copy gives a shallow duplicate, so simple values can be changed on one instance without touching
 * another.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;

namespace Dratarel.SMap;

public sealed class SMapPlanEditorOptions
{
    public static readonly Uri DefaultBaseUrl = new("https://open.planner.example");

    public SMapPlanEditorOptions(SMapPlanCredentials credentials)
    {
        // A null argument throws here, but the settable property below has no such check, so null
        // can still be assigned later.
        Credentials = credentials ?? throw new ArgumentNullException(nameof(credentials));
    }

    public SMapPlanCredentials Credentials { get; set; }

    public SMapPlan? Plan { get; set; }

    public string? Region { get; set; }

    public string? Profile { get; set; }

    public string? Objective { get; set; }

    public bool Snapshot { get; set; } = true;

    public bool Geometry { get; set; } = true;

    public Uri BaseUrl { get; set; } = DefaultBaseUrl;

    public int InsertLimit { get; set; } = 3;

    public bool FastPath { get; set; } = true;

    public TimeSpan FastPathTimeout { get; set; } = TimeSpan.FromSeconds(2);

    public TimeSpan FastPathRefineTimeout { get; set; } = TimeSpan.FromSeconds(5);

    public TimeSpan InsertWaitTimeout { get; set; } = TimeSpan.FromMilliseconds(1200);

    public TimeSpan InsertWaitMinAge { get; set; } = TimeSpan.FromMilliseconds(300);

    public TimeSpan InsertWaitBudget { get; set; } = TimeSpan.FromMilliseconds(1100);

    public HttpMessageHandler? HttpHandler { get; set; }

    public Uri? SmapUrl { get; set; }

    internal IReadOnlyDictionary<string, string> AppHeaders { get; set; } = SMapAppIdentity.Current;

    /// <summary>
    /// Clock source for time-based decisions; it defaults to the current UTC time.
    /// </summary>
    internal Func<DateTimeOffset> Now { get; set; } = () => DateTimeOffset.UtcNow;

    /// <summary>
    /// MemberwiseClone copies values and references only, so the clone shares the same Credentials,
    /// Plan, HttpHandler, header dictionary and clock delegate objects.
    /// </summary>
    public SMapPlanEditorOptions Copy() => (SMapPlanEditorOptions)MemberwiseClone();
}
