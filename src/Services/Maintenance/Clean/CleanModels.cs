/*
 * Holds the outcome of scanning one clean rule: the matched files, their byte total and count, the
 * process-running flag and the matched roots. A selection flag raises PropertyChanged, so a bound
 * list can follow which rules are picked. The records carry per-rule progress while a scan runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace SydaFen.Services.Maintenance.Clean;

public sealed class CleanScanItem : INotifyPropertyChanged
{
    private bool _isSelected;

    public CleanRule Rule { get; }
    public List<CleanFile> Files { get; }
    public IReadOnlyList<CleanMatchedRoot> MatchedRoots { get; }
    public bool IsStreaming { get; }
    public long Bytes { get; }
    public int FileCount { get; }
    public bool ProcessRunning { get; }
    /// <summary>
    /// Recomputed from Bytes on every read. Bytes never changes after construction, so no change
    /// notification is needed for this property.
    /// </summary>
    public string SizeText => DiskAnalysisService.FormatBytes(Bytes);

    public bool IsSelected
    {
        get { return _isSelected; }
        set
        {
            // Returning early on an equal value keeps bindings from getting redundant
            // PropertyChanged events.
            if (_isSelected == value)
                return;
            _isSelected = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Delegates with an empty matched-root list and IsStreaming false.
    /// </summary>
    public CleanScanItem(CleanRule rule, List<CleanFile> files, long bytes, int fileCount, bool isSelected, bool processRunning)
        : this(rule, files, bytes, fileCount, isSelected, processRunning, Array.Empty<CleanMatchedRoot>(), false)
    {
    }

    public CleanScanItem(CleanRule rule, List<CleanFile> files, long bytes, int fileCount, bool isSelected, bool processRunning, IReadOnlyList<CleanMatchedRoot> matchedRoots, bool isStreaming)
    {
        Rule = rule;
        Files = files;
        Bytes = bytes;
        FileCount = fileCount;
        // Sets the backing field directly, so construction raises no PropertyChanged event.
        _isSelected = isSelected;
        ProcessRunning = processRunning;
        // A null argument becomes an empty array, so MatchedRoots is never null for consumers.
        MatchedRoots = matchedRoots ?? Array.Empty<CleanMatchedRoot>();
        IsStreaming = isStreaming;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

public sealed record CleanScanProgress(string RuleName, int RuleIndex, int RuleCount, long BytesSoFar);
