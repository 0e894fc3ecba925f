/*
 * Decides which WeChat folders and files may be cleaned: it protects databases, settings files and
 * the msg, config, applet and sns trees, except for the attachment and file caches under msg. It
 * also tells version 3.x from 4.x by which folders an account directory contains.
 */
using System; using System.IO;
namespace SydaFen.Services.Maintenance;
public static class WeChatPathRules
{
    public static readonly string[] ProtectedSegments=[@"\msg\",@"/msg/",@"\config\",@"/config/",@"\applet\",@"/applet/",@"\sns\",@"/sns/"];
    public static readonly string[] ProtectedExtensions=[".db",".db-shm",".db-wal",".ini",".dat"];
    public static bool IsProtectedPath(string? fullOrRelativePath)
    {
        // A null or blank path is treated as protected, so callers never clean an unknown path.
        if(string.IsNullOrWhiteSpace(fullOrRelativePath))return true;
        string lower=fullOrRelativePath.ToLowerInvariant();
        // skip protected extensions
        var ext=Path.GetExtension(lower);
        if(System.Linq.Enumerable.Contains(ProtectedExtensions,ext))return true;
        // skip protected file names exactly
        var name=Path.GetFileName(lower);
        if(name.Equals("msg",StringComparison.OrdinalIgnoreCase)||name.Equals("config",StringComparison.OrdinalIgnoreCase)||name.Equals("applet",StringComparison.OrdinalIgnoreCase))return true;
        // check contained segments
        foreach(var seg in ProtectedSegments)
        {
            // For example, wxid\msg\attach\a\img.jpg is allowed and wxid\msg\video\a.mp4 stays
            // protected. wxid\msg\a.db was already protected by its extension.
            if(lower.Contains(seg,StringComparison.OrdinalIgnoreCase))
            {
                // allow msg\Attachment and msg\File image cache only
                if(lower.Contains(@"msg\attach")||lower.Contains(@"msg/attach")||lower.Contains(@"msg\file")||lower.Contains(@"msg/file"))
                {
                    if(System.Linq.Enumerable.Contains(ProtectedExtensions,ext))return true;
                    return false; // allowed: image cache under Attachment/File
                }
                return true;
            }
        }
        return false;
    }

    /// <summary>允许清理的微信 3.x/4.x 缓存路径（在前面 <see cref="IsProtectedPath"/> 通过后使用）。</summary>
    public static bool IsCleanableWeChatPath(string? relativePath)
    {
        // The null-forgiving operator is sound here because a null path is reported as protected
        // and returns false.
        if(IsProtectedPath(relativePath))return false;
        string p=relativePath!.Replace('/','\\').ToLowerInvariant();
        // 3.x FileStorage 下纯缓存目录
        if(p.Contains(@"filestorage\cache")||p.Contains(@"filestorage\temp")||p.Contains(@"filestorage\video"))return true;
        // 4.x msg\Attachment 及 File 下图片缩略图等（与 IsProtectedPath 协同后仍为副本缓存）
        if(p.Contains(@"msg\attach")||p.Contains(@"msg\file"))return true;
        return false;
    }

    /// <summary>根据文件/目录签名判断微信版本（与目录名无关）。</summary>
    public static WeChatVersion DetectVersionBySignature(string accountDir)
    {
        // A folder containing both FileStorage and msg is reported as 3.x, because FileStorage is
        // checked first.
        if(!Directory.Exists(accountDir))return WeChatVersion.Unknown;
        // 3.x: contains FileStorage folder
        if(Directory.Exists(Path.Combine(accountDir,"FileStorage")))return WeChatVersion.WeChat3x;
        // 4.x: msg folder
        if(Directory.Exists(Path.Combine(accountDir,"msg")))return WeChatVersion.WeChat4x;
        return WeChatVersion.Unknown;
    }

    /// <summary>检查文件是否过新（避免清理正在写入的文件）：距 fileTime 不足 minAge 视为新文件。</summary>
    public static bool IsFileOlderThan(DateTime fileTime,TimeSpan minAge)
    {
        // The result uses local time, so fileTime must also be local. A file exactly minAge old
        // counts as old enough.
        return DateTime.Now-fileTime>=minAge;
    }
}
