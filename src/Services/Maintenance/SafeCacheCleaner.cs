/*
 * Deletes old temporary files from the user's local Temp folder, either on request or from a timer
 * driven by the system monitor's Updated event. Start subscribes Tick, which throttles checks and
 * calls RunAsync; RunAsync allows one run at a time and hands the directory walk to CleanRoots on
 * the thread pool. CleanRoots walks the tree within fixed limits and passes each .tmp/.temp file
 * to DeleteOld. DeleteOld opens the file, checks it again through the handle and marks it for
 * deletion. LastResult and the settings' last-clean time are shared across runs.
 */
using System; using System.Collections.Generic; using System.Runtime.InteropServices; using System.ComponentModel; using System.Diagnostics; using System.IO; using System.Text; using System.Threading; using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles; using SydaFen.Models;
namespace SydaFen.Services.Maintenance;
public sealed record CacheCleanResult(int Deleted,int Skipped,long Bytes,string Status);
public sealed class SafeCacheCleaner:IDisposable
{
    /// <summary>
    /// _nextCheck starts eight minutes after construction, so the first automatic check waits that
    /// long; _busy is 0 or 1 and is changed only with Interlocked.
    /// </summary>
    AppSettings? _settings; SystemInfoService? _system; int _busy; CancellationTokenSource? _active; bool _disposed; DateTime _nextCheck=DateTime.UtcNow.AddMinutes(8); public CacheCleanResult LastResult{get;private set;}=new(0,0,0,"安全缓存尚未清理");
    public void Start(AppSettings settings,SystemInfoService system){_settings=settings;_system=system;system.Updated+=Tick;}
    /// <summary>
    /// The next check is scheduled before the load and four-hour tests, so a busy system is asked
    /// again only every five minutes, not on every update.
    /// </summary>
    void Tick(){if(_disposed||_settings?.CacheAutoCleanEnabled!=true||SafeMode.Active||DateTime.UtcNow<_nextCheck)return;_nextCheck=DateTime.UtcNow.AddMinutes(5);
      if(!ProcessInterventionRuntime.SafeSystemLoad(_system)||DateTime.UtcNow-_settings.CacheLastCleanUtc<TimeSpan.FromHours(4))return;RunAsync();}
    /// <summary>
    /// The run that owns the source may already have disposed it, so that exception is ignored.
    /// </summary>
    public void Cancel(){try{_active?.Cancel();}catch(ObjectDisposedException){}}

    public async Task<CacheCleanResult> RunAsync()
    {
        if(_disposed || SafeMode.Active)return new(0,0,0,"安全模式或退出中，未清理");
        // Only the caller that changes _busy from 0 to 1 goes on; the finally block sets it back
        // to 0.
        if(Interlocked.CompareExchange(ref _busy,1,0)!=0)return new(0,0,0,"安全缓存清理正在进行");
        using var stop=new CancellationTokenSource(); _active=stop;
        try{var roots=new[]{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Temp")};
            var result=await Task.Run(()=>CleanRoots(roots,DateTime.UtcNow,stop.Token)).ConfigureAwait(false);LastResult=result;
            // A cancelled run leaves CacheLastCleanUtc unchanged, so Tick can retry it later.
            if(_settings!=null&&!stop.IsCancellationRequested)_settings.CacheLastCleanUtc=DateTime.UtcNow;return LastResult;
        }catch(OperationCanceledException){return LastResult=new(0,0,0,"已取消；仅已完成的删除可能生效");}
        catch(Exception e){App.Log("(cache) "+e.GetType().Name);return LastResult=new(0,0,0,"缓存清理停止："+e.GetType().Name);}
        finally{_active=null;Interlocked.Exchange(ref _busy,0);}
    }

    internal static bool ExtensionAllowed(string path)=>Path.GetExtension(path).Equals(".tmp",StringComparison.OrdinalIgnoreCase)||Path.GetExtension(path).Equals(".temp",StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The root's trailing separator is removed and then added back before matching. So with root
    /// C:\Temp, C:\Temp\a.tmp is inside but C:\Temp2\a.tmp and C:\Temp itself are not.
    /// </summary>
    internal static bool UnderRoot(string root,string path){var base0=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);var full=Path.GetFullPath(path);return full.StartsWith(base0+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);}
    internal static CacheCleanResult CleanRoots(IEnumerable<string> roots,DateTime now,CancellationToken ct)
    {
        // Files created, written or accessed within the last seven days before now are kept.
        int deleted=0,skipped=0,scanned=0; long bytes=0; var sw=Stopwatch.StartNew(); DateTime cutoff=now.AddDays(-7);
        foreach(var root in roots)
        {
            if(!Directory.Exists(root)||(File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)continue;
            var stack=new Stack<(string path,int depth)>(); stack.Push((root,0));
            // A run stops at whichever comes first: 4000 entries scanned, 250 files deleted, 200
            // MB freed or 10 seconds elapsed. The inner loop repeats the same tests so it can stop
            // partway through a directory.
            while(stack.Count>0&&scanned<4000&&deleted<250&&bytes<200L*1024*1024&&sw.Elapsed<TimeSpan.FromSeconds(10))
            {
                var cur=stack.Pop(); if(ct.IsCancellationRequested)break;
                try{foreach(var p in Directory.EnumerateFileSystemEntries(cur.path))
                    {if(++scanned>4000||deleted>=250||bytes>=200L*1024*1024||sw.Elapsed>=TimeSpan.FromSeconds(10)||ct.IsCancellationRequested)break;
                        var attr=File.GetAttributes(p);
                        // Read-only, system and reparse-point entries are counted as skipped, so
                        // links and junctions are never followed.
                        if((attr&(FileAttributes.ReadOnly|FileAttributes.System|FileAttributes.ReparsePoint))!=0){skipped++;continue;}
                        // Folders deeper than 12 levels below the root are not searched.
                        if((attr&FileAttributes.Directory)!=0){if(cur.depth<12)stack.Push((p,cur.depth+1));continue;}
                        if(!ExtensionAllowed(p))continue;
                        // DeleteOld gets the remaining byte budget. For example, after 150 MB has
                        // been freed, a 60 MB file exceeds the remaining 50 MB and is counted as
                        // skipped.
                        if(DeleteOld(root,p,cutoff,200L*1024*1024-bytes,out var size)){deleted++;bytes+=size;}else skipped++;
                    }
                }catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException){skipped++;}
            }
        }
        return new(deleted,skipped,bytes,(ct.IsCancellationRequested?"已取消；":"")+$"安全缓存：移除 {deleted} 项 / {bytes/1048576.0:0.#} MB，跳过 {skipped} 项（仅 7 天前 .tmp/.temp）");
    }
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)]
    struct Info{public uint Attr;public System.Runtime.InteropServices.ComTypes.FILETIME Created,Accessed,Written;public uint Serial,SizeHigh,SizeLow,Links,IndexHigh,IndexLow;}
    [StructLayout(LayoutKind.Sequential)]
    struct Disposition {[MarshalAs(UnmanagedType.Bool)] public bool Delete;}
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true,EntryPoint="CreateFile")]
    static extern SafeFileHandle CreateFile(string path,uint access,uint share,IntPtr security,uint creation,uint flags,IntPtr template);
    [DllImport("kernel32.dll",SetLastError=true,EntryPoint="GetFileInformationByHandle")]
    static extern bool GetFileInformationByHandle(SafeFileHandle h,out Info info);
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    static extern uint GetFinalPathNameByHandle(SafeFileHandle h,StringBuilder path,uint size,uint flags);
    [DllImport("kernel32.dll",SetLastError=true)]static extern bool SetFileInformationByHandle(SafeFileHandle h,int type,ref Disposition disposition,uint size);
    /// <summary>
    /// Casting each half through uint keeps a low word with its top bit set from sign-extending
    /// into the high 32 bits.
    /// </summary>
    static DateTime Time(System.Runtime.InteropServices.ComTypes.FILETIME t)=>DateTime.FromFileTimeUtc(((long)(uint)t.dwHighDateTime<<32)|(uint)t.dwLowDateTime);
    internal static bool DeleteOld(string root,string path,DateTime cutoff,long remaining,out long bytes,
        long? expectedLength=null,DateTime? expectedWritten=null,DateTime? expectedCreated=null,Func<string,bool>? extensionAllowed=null,bool checkLastAccess=true)
    {
        bytes=0;
        try{if(!UnderRoot(root,path))return false;
            // The file is opened with DELETE and FILE_READ_ATTRIBUTES access, share mode 0 so no
            // one else can hold it open, OPEN_EXISTING, and FILE_FLAG_OPEN_REPARSE_POINT so a link
            // is opened itself and not its target.
            using var h=CreateFile(path,0x00010000|0x00000080,0,IntPtr.Zero,3,2<<20,IntPtr.Zero);
            // Files with more than one hard link are kept, as are read-only, system, directory and
            // reparse-point files.
            if(h.IsInvalid||!GetFileInformationByHandle(h,out var i)||i.Links!=1||(i.Attr&(0x1|0x4|0x10|0x400))!=0)return false;
            var sb=new StringBuilder(32768);uint nameLen=GetFinalPathNameByHandle(h,sb,(uint)sb.Capacity,0);
            // The path resolved from the handle is checked against the root again, so a file
            // reached through a renamed or linked route is still tested at its real location.
            if(nameLen==0||nameLen>=sb.Capacity)return false;var finalPath=sb.ToString();if(finalPath.StartsWith(@"\\?\"))finalPath=finalPath[4..];
            var verify=extensionAllowed??ExtensionAllowed;
            if(!UnderRoot(root,finalPath)||!verify(finalPath)||Time(i.Created)>cutoff||Time(i.Written)>cutoff||checkLastAccess&&Time(i.Accessed)>cutoff)return false;
            long size=((long)i.SizeHigh<<32)|i.SizeLow;if(size<0||size>remaining)return false;
            // The optional expected values let a caller require the file to be unchanged since it
            // was last seen.
            if(expectedLength.HasValue&&size!=expectedLength.Value||(expectedWritten.HasValue&&Time(i.Written)!=expectedWritten.Value)||(expectedCreated.HasValue&&Time(i.Created)!=expectedCreated.Value))return false;
            var d=new Disposition{Delete=true};
            // Class 4 is FileDispositionInfo; the file is removed when the handle is closed at the
            // end of this using scope.
            if(!SetFileInformationByHandle(h,4,ref d,(uint)Marshal.SizeOf<Disposition>()))return false;
            bytes=size;return true;
        }catch(Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException){return false;}
    }
    public void Dispose(){_disposed=true;if(_system!=null)_system.Updated-=Tick;Cancel();}
}
