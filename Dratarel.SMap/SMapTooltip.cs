using System;
using System.Text.Json.Nodes;

namespace Dratarel.SMap {
    /// <summary>Represents a template tooltip configuration</summary>
    /// <param name="Text">Tooltip text as a <see cref="JsonObject">JSON object</see> format</param>
    /// <returns><see cref="SMapTooltip"/></returns>
    /// <example>
    /// <code>
    /// SMapPinOptions pinOptions = new("Bar");
    /// pinOptions.Tooltip = SMapTooltip.Template("{name}");
    /// </code>
    /// </example>
    public sealed record SMapTooltip(Func<JsonObject, string> Text)
    {
        /// <summary>Direction of a tooltip.</summary>
        /// <returns><see cref="SMapTooltipDirection"/></returns>
        public SMapTooltipDirection Direction { get; init; }

        /// <summary>Offset of a tooltip on X axis.</summary>
        /// <returns><see cref="double"/></returns>
        /// <example>
        /// <code>
        /// SMapPinOptions pinOptions = new("Barb");
        /// pinOptions.Tooltip = SMapTooltip.Template("{name}") with { OffsetX = 50 };
        /// </code>
        /// </example>
        public double OffsetX { get; init; }

        /// <summary>Offset of a tooltip on Y axis.</summary>
        /// <returns><see cref="double"/></returns>
        /// <example>
        /// <code>
        /// SMapPinOptions pinOptions = new("Barb");
        /// pinOptions.Tooltip = SMapTooltip.Template("{name}") with { OffsetY = 50 };
        /// </code>
        /// </example>
        public double OffsetY { get; init; }

        /// <summary>Generates tooltip text as a .NET format</summary>
        /// <param name="template">Template string</param>
        /// <returns><see cref="SMapTooltip"/></returns>
        /// <example>
        /// <code>
        /// SMapPinOptions pinOptions = new("Bar");
        /// pinOptions.Tooltip = SMapTooltip.Template("{name}");
        /// </code>
        /// </example>
        public static SMapTooltip Template(string template)
          => new(p => SMapNativeCommands.Fill(template, p, false));
    }
}
