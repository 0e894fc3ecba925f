using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace SydaFen.Services.Wallpaper;

/// <summary>
/// 시스템 배경화면 경로/맞춤 방식 스냅샷.
/// </summary>
internal sealed record SystemWallpaperSnapshot(
    string Path,
    string DisplayName,
    WallpaperFitMode FitMode,
    string ContentHash,
    string MatchedLibraryId);
