/*
 * Describes a pending operation: whether it can apply, plus its before-and-after rows.
 */
using System.Collections.Generic;

namespace Switchboard.App;

public sealed record OperationPreview(
    bool CanApply,
    string Title,
    string Summary,
    IReadOnlyList<PreviewRow> Rows,
    string? Limitation = null,
    bool RelayLoginReminder = false);
