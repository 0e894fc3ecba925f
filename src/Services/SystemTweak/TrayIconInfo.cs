using System;
using System.Windows.Media;

namespace SydaFen.Services.SystemTweak
{
    /// <summary>
    /// 托盘/通知区域图标数据模型。
    /// </summary>
    public sealed class TrayIconInfo
    {
        /// <summary>宿主窗口句柄</summary>
        public IntPtr OwnerHwnd { get; init; }
        /// <summary>托盘图标 uID</summary>
        public uint Uid { get; init; }

        /// <summary>托盘图标的唯一标识。</summary>
        public string Identity { get; init; } = "";
        /// <summary>进程启动时间（UTC tick）。</summary>
        public long ProcessStartedUtcTicks { get; init; }

        /// <summary>主 PID</summary>
        public int Pid { get; init; }

        /// <summary>归类的所有 PID</summary>
        public int[] AllPids { get; init; } = Array.Empty<int>();

        /// <summary>进程名称</summary>
        public string ProcessName { get; init; } = "";
        /// <summary>可执行体路径</summary>
        public string ExePath { get; init; }
        /// <summary>发布商</summary>
        public string Publisher { get; init; }

        /// <summary>来源</summary>
        public string Source { get; init; } = "经典托盘";
        /// <summary>托盘图标</summary>
        public ImageSource? Icon { get; init; }
        /// <summary>显示名称（精简名）。</summary>
        public string DisplayName { get; init; } = "";
        /// <summary>悬浮提示文本。</summary>
        public string Tooltip { get; init; } = "";
        /// <summary>进程是否仍然存活。</summary>
        public bool Running { get; init; }

        /// <summary>位于当前显示器可见区域</summary>
        public bool IsVisibleArea { get; init; }
        /// <summary>进程是否持有可见顶层窗口</summary>
        public bool HasVisibleWindow { get; init; }
        /// <summary>该托盘图标是否已确认存在。</summary>
        public bool PresenceConfirmed { get; init; } = true;
    }
}
