/*
 * Builds a preview of old transient files under a few fixed temp and crash-dump folders on one
 * volume, then deletes a user-selected subset of that preview. Preview walks each root depth-first
 * with an explicit stack, skips read-only, system and reparse-point entries, and stops early at
 * entry, item or time caps, marking the plan Limited. ExecuteAsync accepts only candidates equal
 * to entries of a plan under 30 minutes old that still lie in a known root and the volume, and
 * hands each file to SafeCacheCleaner.DeleteOld. A plan from PreviewAsync is the input to
 * ExecuteAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SydaFen.Services.Maintenance;
/// Preview-first cleanup for narrow transient file classes. It never deletes an
/// arbitrary folder tree and never starts an external cleaner.
public sealed record DiskCleanupCandidate(string Root,string Path,long Bytes,DateTime CreatedUtc,DateTime WrittenUtc){public string Size=>DiskAnalysisService.FormatBytes(Bytes);}
/// <summary>
/// Bytes is recomputed from Files on each access; files of 10 and 30 bytes give 40.
/// </summary>
public sealed record DiskCleanupPlan(string VolumeRoot,DateTime ScannedUtc,IReadOnlyList<DiskCleanupCandidate> Files,int Skipped,bool Limited){public long Bytes=>Files.Sum(f=>f.Bytes);}
/// <summary>
/// NotProcessed counts selected files that were neither deleted nor skipped, such as those left
/// when the loop breaks early.
/// </summary>
public sealed record DiskCleanupOutcome(int Deleted,int Skipped,long Bytes,bool Cancelled,int NotProcessed=0);
public static class DiskCleanupPlanner
{
    /// <summary>
    /// Matching is case-insensitive, so ".LOG" passes.
    /// </summary>
    static readonly string[] ManualExtensions={".tmp",".temp",".log",".dmp",".etl"};
    /// <summary>
    /// Path.GetExtension returns only the last extension, so "a.log.bak" yields ".bak" and is
    /// rejected.
    /// </summary>
    internal static bool ManualExtensionAllowed(string path){var ext=Path.GetExtension(path);foreach(var e in ManualExtensions)if(ext.Equals(e,StringComparison.OrdinalIgnoreCase))return true;return false;}
    /// <summary>Known transient roots only.</summary>
    internal static IEnumerable<string> KnownRoots()=>new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Temp"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CrashDumps"),Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"Temp")};
    /// Runs scanning and candidate classification off the UI thread.
    public static Task<DiskCleanupPlan> PreviewAsync(string volumeRoot,CancellationToken ct=default)=>Task.Run(()=>Preview(volumeRoot,KnownRoots(),DateTime.UtcNow,ct,true));
    /// <summary>
    /// Roots and clock are parameters; PreviewAsync passes KnownRoots, the current UTC time and
    /// manual mode.
    /// </summary>
    internal static DiskCleanupPlan Preview(string volumeRoot,IEnumerable<string> roots,DateTime now,CancellationToken ct,bool manualMode=false)
    {
        // seen drops duplicate paths case-insensitively, so overlapping roots list a file once;
        // entries counts every enumerated entry across all roots.
        var items=new List<DiskCleanupCandidate>(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); int skipped=0,entries=0; bool limited=false; var watch=Stopwatch.StartNew();
        // Shared by the early-limit return and the normal end, so both sort files largest first
        // and carry the current skipped and limited values.
        DiskCleanupPlan Result()=>new(volumeRoot,now,items.OrderByDescending(f=>f.Bytes).ToArray(),skipped,limited);
        // With now at 12:00, manual mode keeps files from 11:00 or earlier; otherwise files must
        // be seven days old.
        var cutoff=manualMode?now.AddHours(-1):now.AddDays(-7);
        foreach(var root in roots)
        {
            // Missing roots or roots off the volume are passed over without counting as skipped.
            ct.ThrowIfCancellationRequested(); if(!DiskAnalysisService.Under(volumeRoot,root)||!Directory.Exists(root))continue;
            var stack=new Stack<(string Path,int Depth)>(); stack.Push((root,0));
            while(stack.Count>0)
            {
                ct.ThrowIfCancellationRequested(); var (path,depth)=stack.Pop();
                try
                {
                    // A root or folder that is itself a reparse point is counted once and not
                    // enumerated.
                    if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0){skipped++;continue;}
                    foreach(var entry in Directory.EnumerateFileSystemEntries(path))
                    {
                        ct.ThrowIfCancellationRequested();
                        // Exceeding 100,000 entries, reaching 10,000 candidates or 60 seconds ends
                        // the whole preview at once with Limited set, returning what was found so
                        // far.
                        if(++entries>100_000||items.Count>=10_000||watch.Elapsed.TotalSeconds>=60){limited=true;return Result();}
                        try
                        {
                            var attrs=File.GetAttributes(entry); if((attrs&(FileAttributes.ReadOnly|FileAttributes.System|FileAttributes.ReparsePoint))!=0){skipped++;continue;}
                            // The root is depth 0; folders at depth 24 are not descended, and
                            // count as skipped and mark the plan Limited.
                            if((attrs&FileAttributes.Directory)!=0){if(depth<24)stack.Push((entry,depth+1));else{skipped++;limited=true;}continue;}
                            // seen.Add runs only after the extension test passes, so rejected
                            // files are not recorded.
                            if((manualMode?ManualExtensionAllowed(entry):SafeCacheCleaner.ExtensionAllowed(entry))&&seen.Add(entry))
                            {
                                var info=new FileInfo(entry);
                                // A file is kept only if creation and last write are at or before
                                // the cutoff, plus last access outside manual mode; one written 30
                                // minutes ago fails the one-hour cutoff.
                                if(info.CreationTimeUtc>cutoff||info.LastWriteTimeUtc>cutoff||(!manualMode&&info.LastAccessTimeUtc>cutoff))continue;
                                items.Add(new(root,entry,info.Length,info.CreationTimeUtc,info.LastWriteTimeUtc));
                            }
                        }
                        catch(Exception ex) when(DiskAnalysisService.IsFileError(ex)){skipped++;}
                    }
                }
                catch(Exception ex) when(DiskAnalysisService.IsFileError(ex)){skipped++;}
            }
        }
        return Result();
    }
    /// Deletes only candidates that still match a recent preview and remain in known roots.
    public static Task<DiskCleanupOutcome> ExecuteAsync(DiskCleanupPlan plan,IReadOnlyCollection<DiskCleanupCandidate> selected,IProgress<int>? progress=null,CancellationToken ct=default)=>Task.Run(()=>
    {
        // Safe mode never deletes; every selected file is reported as skipped.
        if(SafeMode.Active)return new DiskCleanupOutcome(Deleted:0,Skipped:selected.Count,Bytes:0,Cancelled:false);
        // Record value equality means a candidate is valid only if every field equals a plan
        // entry; roots are compared as full paths.
        var valid=new HashSet<DiskCleanupCandidate>(plan.Files);var roots=KnownRoots().Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int deleted=0,skipped=0,done=0;long bytes=0;
        foreach(var c in selected)
        {
            // Cancellation or safe mode turning on stops the loop, leaving the rest for
            // NotProcessed; a plan over 30 minutes old, an unknown or repeated candidate, or a
            // path outside the allowed roots or volume counts as skipped.
            if(ct.IsCancellationRequested)break;if(SafeMode.Active)break;if(DateTime.UtcNow-plan.ScannedUtc>TimeSpan.FromMinutes(30)||!valid.Contains(c)||!roots.Contains(Path.GetFullPath(c.Root))||!DiskAnalysisService.Under(plan.VolumeRoot,c.Path)||!seen.Add(c.Path)){skipped++;continue;}
            // Size, times and extension are re-checked against the scan; only the single file can be
            // removed.
            if(SafeCacheCleaner.DeleteOld(c.Root,c.Path,DateTime.UtcNow.AddHours(-1),long.MaxValue,out var freed,expectedLength:c.Bytes,expectedWritten:c.WrittenUtc,expectedCreated:c.CreatedUtc,extensionAllowed:ManualExtensionAllowed))
            {deleted++;bytes+=freed;}else skipped++;
            // done grows only for files passed to DeleteOld, and progress is reported every 25 of
            // them.
            if(++done%25==0)progress?.Report(done);
        }
        // The final report covers the remainder below a multiple of 25; with 10 selected, 4
        // deleted and 2 skipped before a break, NotProcessed is 4.
        progress?.Report(done);return new DiskCleanupOutcome(deleted,skipped,bytes,ct.IsCancellationRequested,Math.Max(0,selected.Count-deleted-skipped));
    });
}
