namespace SydaFen.Services.Maintenance.Clean;

/// <summary>
/// One selectable Windows-level maintenance operation in the desktop shell.
/// Plain data describing the operation for the UI.
/// </summary>
public sealed record SystemCleanOp(
    string Id,
    string Title,
    string Description,
    string SideEffect,
    CleanSafety Safety,
    bool DefaultOn,
    string Glyph);

/// <summary>
/// Preview-panel byte estimate for a <see cref="SystemCleanOp"/>. Operations
/// without a measurable byte surface report <c>null</c>; <c>LowerBound</c>
/// marks an estimate that is only a minimum.
/// </summary>
public sealed record SystemCleanEstimate(
    string Id,
    long? Bytes,
    bool LowerBound,
    bool Present,
    string? Note = null);
