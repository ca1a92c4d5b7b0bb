/*
 * Holds one labelled diagnostic value with a neutral, success or warning severity.
 */
namespace Switchboard.App;

public sealed record DiagnosticRow(
    string Label,
    string Value,
    DiagnosticSeverity Severity);

public enum DiagnosticSeverity { Neutral, Success, Warning }
