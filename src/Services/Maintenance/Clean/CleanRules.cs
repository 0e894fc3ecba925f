/*
 * Declares immutable records: a rule owns its targets, a matched root pairs a resolved directory
 * with its target, and a file keeps its root, path and size.
 */
using System.Collections.Generic;
using System.IO;

namespace SydaFen.Services.Maintenance.Clean;

/// <summary>
/// Null arrays mean no filter; the other defaults are Recursive true, MinAgeHours 0 and
/// RequireSiblingParentDepth 1.
/// </summary>
public sealed record CleanTarget(
    string Pattern,
    string[]? FileGlobs = null,
    bool Recursive = true,
    int MinAgeHours = 0,
    string[]? RequireSiblingAny = null,
    string[]? ExcludeFileNames = null,
    int RequireSiblingParentDepth = 1);

public sealed record CleanMatchedRoot(string FullRoot, CleanTarget Target);

public sealed record CleanRule(
    string Id,
    string Group,
    string Name,
    string Description,
    CleanSafety Safety,
    IReadOnlyList<CleanTarget> Targets,
    string[]? ProcessNames = null,
    bool IsRecycleBin = false);

public readonly record struct CleanFile(string Root, string Path, long Bytes);
