using System.IO;
using System.Security;

namespace SydaFen.Services;

internal static partial class ComputerApplicationSearch
{
    /// <summary>
    /// One slice visits at most this many folders; the next search resumes from the queue.
    /// </summary>
    private const int SliceFolderBudget = 4000;
    /// <summary>
    /// Safety cap on the catalogue; reaching it ends the scan as partial.
    /// </summary>
    private const int CatalogueLimit = 50000;

    /// <summary>
    /// Walks the pending folders breadth-first, adding executables to the catalogue and queuing
    /// subfolders the policy does not skip. Links and junctions are not followed.
    /// </summary>
    private static void ScanSlice()
    {
        int budget = SliceFolderBudget;
        try {
            while (true) {
                string directory;
                lock (Gate) {
                    if (Pending.Count == 0) {
                        _complete = true;
                        return;
                    }
                    if (Catalogue.Count >= CatalogueLimit) {
                        _partial = true;
                        _complete = true;
                        return;
                    }
                    if (budget-- <= 0) {
                        return;
                    }
                    directory = Pending.Dequeue();
                    if (!Visited.Add(directory)) {
                        continue;
                    }
                }

                ScanFolder(directory);
            }
        } finally {
            lock (Gate) {
                _running = false;
            }
            Notify();
        }
    }

    private static void ScanFolder(string directory)
    {
        var executables = new List<string>();
        var folders = new List<string>();
        bool failed = false;
        try {
            foreach (FileSystemInfo entry in new DirectoryInfo(directory).EnumerateFileSystemInfos()) {
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) {
                    continue;
                }
                if (entry is DirectoryInfo) {
                    if (!ApplicationSearchPolicy.SkipDirectory(entry.Name)) {
                        folders.Add(entry.FullName);
                    }
                } else if (ApplicationSearchPolicy.IsExecutable(entry.FullName)) {
                    executables.Add(entry.FullName);
                }
            }
        } catch (Exception exception) when (
            exception is UnauthorizedAccessException or IOException or SecurityException) {
            failed = true;
        }

        lock (Gate) {
            _partial |= failed;
            foreach (string path in executables) {
                Catalogue[path] = Path.GetFileNameWithoutExtension(path);
            }
            foreach (string folder in folders) {
                Pending.Enqueue(folder);
            }
        }
    }
}
