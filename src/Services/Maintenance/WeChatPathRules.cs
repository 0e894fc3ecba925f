/*
 * Sorts account-folder paths into protected and cleanable ones. IsProtectedPath refuses blank
 * input, database/config extensions and paths in protected segments. Within msg, attachment and
 * file caches are let through. IsCleanableWeChatPath then also requires a cache-folder match.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using SydaFen.Models;

namespace SydaFen.Services.Maintenance;

public static class WeChatPathRules
{
    public static readonly string[] ProtectedSegments = { @"\msg\", "/msg/", @"\config\", "/config/", @"\applet\", "/applet/", @"\sns\", "/sns/" };
    public static readonly string[] ProtectedExtensions = { ".db", ".db-shm", ".db-wal", ".ini", ".dat" };
    public static bool IsProtectedPath(string fullOrRelativePath)
    {
        if (string.IsNullOrWhiteSpace(fullOrRelativePath)) return true;
        // Lowercasing once lets the later plain Contains calls match any case.
        var p = fullOrRelativePath.ToLowerInvariant();
        var ext = Path.GetExtension(p);
        if (ProtectedExtensions.Contains(ext)) return true;
        var fileName = Path.GetFileName(p);
        if (fileName.Equals("msg", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("config", StringComparison.OrdinalIgnoreCase) ||
            fileName.Equals("applet", StringComparison.OrdinalIgnoreCase)) return true;
        foreach (var seg in ProtectedSegments)
        {
            if (p.Contains(seg, StringComparison.OrdinalIgnoreCase))
            {
                // Inside a protected segment, only msg attach/file subpaths escape, and only if
                // their extension is not protected.
                if (p.Contains(@"msg\attach") || p.Contains("msg/attach") || p.Contains(@"msg\file") || p.Contains("msg/file"))
                {
                    if (ProtectedExtensions.Contains(ext)) return true;
                    return false;
                }
                return true;
            }
        }
        return false;
    }
    public static bool IsCleanableWeChatPath(string relativePath)
    {
        if (IsProtectedPath(relativePath)) return false;
        // Slashes are normalized, so "FileStorage/Cache/x.jpg" matches @"filestorage\cache".
        var r=relativePath.Replace('/','\\').ToLowerInvariant();
        // Category 1 FileStorage: allow Cache, Temp, Video only.
        if (r.Contains(@"filestorage\cache")||r.Contains(@"filestorage\temp")||r.Contains(@"filestorage\video")) return true;
        // Category 2 explicitly named MSG attachment/file caches.
        if (r.Contains(@"msg\attach")||r.Contains(@"msg\file")) return true;
        return false;
    }
    public static WeChatVersion DetectVersionBySignature(string accountDir)
    {
        if (!System.IO.Directory.Exists(accountDir)) return WeChatVersion.Unknown;
        // FileStorage is checked first, so a folder holding both FileStorage and msg reports
        // WeChat3x.
        if (System.IO.Directory.Exists(System.IO.Path.Combine(accountDir, "FileStorage"))) return WeChatVersion.WeChat3x;
        if (System.IO.Directory.Exists(System.IO.Path.Combine(accountDir, "msg"))) return WeChatVersion.WeChat4x;
        return WeChatVersion.Unknown;
    }
    /// <summary>
    /// Compares against the local clock, so fileTime is expected in local time.
    /// </summary>
    public static bool IsFileOlderThan(DateTime fileTime, TimeSpan minAge) => (DateTime.Now - fileTime) >= minAge;
}
