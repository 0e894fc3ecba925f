/*
 * Runs the chosen cleanup operations as one elevated task and converts its output into
 * per-operation results. ExecuteAsync packs the selection into a ticket, awaits the dispatcher,
 * then reads the dispatcher's Output as a JSON array of SystemCleanResult records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using SydaFen.Services.Elevated;

namespace SydaFen.Services.Maintenance.Clean
{
    public sealed record SystemCleanResult(string Id, long FreedBytes, bool Success, string Message);

    public sealed record SystemCleanSelection(IReadOnlyList<string> Operations, bool DeepWinSxS, string HibernationMode);

    public static class SystemCleanService
    {
        public static async Task<(bool ok, string error, List<SystemCleanResult> results)> ExecuteAsync(
            SystemCleanSelection selection,
            IProgress<string>? progress = null)
        {
            var ticket = new ElevatedTaskTicket
            {
                ActionType = ElevatedActionType.SystemCleanup,
                CleanupOperations = selection.Operations.ToArray(),
                CleanupDeep = selection.DeepWinSxS,
                HibernationMode = selection.HibernationMode,
            };

            // One 60-minute limit covers every selected operation together.
            var r = await ElevatedActionDispatcher.ExecuteElevatedAsync(ticket, TimeSpan.FromMinutes(60), progress).ConfigureAwait(false);

            var list = new List<SystemCleanResult>();
            // Empty, unparsable or null output leaves the list empty while ok and error still come
            // from the dispatcher, so a successful run can return no per-operation results.
            if (!string.IsNullOrWhiteSpace(r.Output))
            {
                try
                {
                    var parsed = JsonSerializer.Deserialize<List<SystemCleanResult>>(r.Output);
                    if (parsed != null) list = parsed;
                }
                catch { }
            }
            return (r.Success, r.ErrorMessage, list);
        }
    }
}
