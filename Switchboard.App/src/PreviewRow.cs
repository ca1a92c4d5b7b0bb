/*
 * Pairs a label with before and after text; impact defaults to Changed.
 */
namespace Switchboard.App;

public sealed record PreviewRow(
    string Label,
    string Before,
    string After,
    PreviewImpact Impact = PreviewImpact.Changed);

public enum PreviewImpact { Neutral, Added, Changed, Warning }
