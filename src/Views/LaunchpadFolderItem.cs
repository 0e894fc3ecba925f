/*
 * Pairs a folder's data with its child app items, and exposes at most nine of those children as
 * preview icons.
 */
using SydaFen.Models;
using SydaFen.Services;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace SydaFen.Views
{
    /// <summary>
    /// A Launchpad entry that represents a user-created folder.
    /// </summary>
    public sealed class LaunchpadFolderItem : AppItem
    {
        public LaunchpadFolder Folder { get; init; } = new();
        public List<AppItem> Children { get; init; } = new();
        /// <summary>
        /// Take is deferred, so each enumeration reads the current Children: twelve children yield
        /// the first nine, and four yield all four.
        /// </summary>
        public IEnumerable<AppItem> PreviewIcons => Children.Take(9);
    }
}
