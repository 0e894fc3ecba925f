/*
 * Reads and writes Windows privacy settings that are stored as registry DWORDs, where 0 means the
 * feature is off. GetStatus reads each value and turns an exact 0 into a true "disable" flag on
 * the model. The setters write current-user values directly. Local-machine policy values and
 * service start types go out as tickets, and each ticket is awaited in turn. Direct registry
 * exceptions are swallowed, so a failed read leaves a flag unset.
 */
using Microsoft.Win32;
using System;
using System.Threading.Tasks;
using SydaFen.Services.Elevated;

namespace SydaFen.Services.SystemTweak
{
    public static class TelemetryService
    {
        /// <summary>
        /// Each of the four reads sits in its own try block, so one failing key does not stop the
        /// rest. A flag is set only when the value exists as a DWORD, which comes back boxed as
        /// int. It becomes true only for 0, so 1 or 2 give false.
        /// </summary>
        public static TelemetryStatusModel GetStatus()
        {
            var model = new TelemetryStatusModel();
            
            // Group Policy: Data Collection Level (HKLM)
            try
            {
                // OpenSubKey opens read-only and returns null when the key is absent. In that case
                // val is null, the pattern fails, and the flag keeps the model's initial value.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Policies\Microsoft\Windows\DataCollection"))
                {
                    var val = key?.GetValue("AllowTelemetry");
                    if (val is int intVal)
                    {
                        model.DisableDiagnosticsTelemetry = (intVal == 0);
                    }
                }
            }
            catch { }

            // Web Search in Start Menu (HKCU)
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Search"))
                {
                    var val = key?.GetValue("BingSearchEnabled");
                    if (val is int intVal)
                    {
                        model.DisableWebSearchInStartMenu = (intVal == 0);
                    }
                }
            }
            catch { }

            // Suggested Content in Settings App (HKCU\Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager)
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager"))
                {
                    var val = key?.GetValue("SystemPaneSuggestionsEnabled");
                    if (val is int intVal)
                    {
                        model.DisableContentDeliverySuggestions = (intVal == 0);
                    }
                }
            }
            catch { }

            // Xbox Game DVR (HKCU\System\GameConfigStore)
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(@"System\GameConfigStore"))
                {
                    var val = key?.GetValue("GameDVR_Enabled");
                    if (val is int intVal)
                    {
                        model.DisableGameDvr = (intVal == 0);
                    }
                }
            }
            catch { }

            return model;
        }

        /// <summary>
        /// CreateSubKey opens the key for writing and creates it if it is missing. Both values get
        /// the same number: 0 when disabling and 1 when enabling. It returns true only after both
        /// writes, and any exception gives false.
        /// </summary>
        public static bool SetWebSearchInStartMenu(bool disable)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Search", true))
                {
                    if (key != null)
                    {
                        key.SetValue("BingSearchEnabled", disable ? 0 : 1, RegistryValueKind.DWord);
                        key.SetValue("CortanaConsent", disable ? 0 : 1, RegistryValueKind.DWord);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Writes one shared value to all four entries. GetStatus reads back only
        /// SystemPaneSuggestionsEnabled, so the status does not reflect the other three.
        /// </summary>
        public static bool SetContentDeliverySuggestions(bool disable)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", true))
                {
                    if (key != null)
                    {
                        int val = disable ? 0 : 1;
                        key.SetValue("SubscribedContent-338388Enabled", val, RegistryValueKind.DWord);
                        key.SetValue("SubscribedContent-338389Enabled", val, RegistryValueKind.DWord);
                        key.SetValue("SystemPaneSuggestionsEnabled", val, RegistryValueKind.DWord);
                        key.SetValue("RotatingLockScreenOverlayEnabled", val, RegistryValueKind.DWord);
                        return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The current-user write is best-effort: its exceptions are swallowed and a null key is
        /// skipped. The returned bool reflects only the elevated policy write.
        /// </summary>
        public static async Task<bool> SetGameDvrAsync(bool disable)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(@"System\GameConfigStore", true))
                {
                    key?.SetValue("GameDVR_Enabled", disable ? 0 : 1, RegistryValueKind.DWord);
                }
            }
            catch { }

            var ticket = new ElevatedTaskTicket
            {
                ActionType = ElevatedActionType.SetRegistryValue,
                TargetKeyPath = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\GameDVR",
                ValueName = "AllowGameDVR",
                ValueData = disable ? "0" : "1",
                ValueKind = "DWord"
            };
            var result = await ElevatedActionDispatcher.ExecuteElevatedAsync(ticket).ConfigureAwait(false);
            return result.Success;
        }

        /// <summary>
        /// The three tickets are awaited strictly in order. Only the third result's Success is
        /// returned; the outcomes of the policy write and the DiagTrack change are not checked.
        /// </summary>
        public static async Task<bool> SetDiagnosticsTelemetryAsync(bool disable)
        {
            var ticket1 = new ElevatedTaskTicket
            {
                ActionType = ElevatedActionType.SetRegistryValue,
                TargetKeyPath = @"HKLM\SOFTWARE\Policies\Microsoft\Windows\DataCollection",
                ValueName = "AllowTelemetry",
                ValueData = disable ? "0" : "1",
                ValueKind = "DWord"
            };
            await ElevatedActionDispatcher.ExecuteElevatedAsync(ticket1).ConfigureAwait(false);

            var ticket2 = new ElevatedTaskTicket
            {
                ActionType = ElevatedActionType.SetServiceStartType,
                ServiceName = "DiagTrack",
                ServiceStartType = disable ? 4 : 2 // 4=Disabled, 2=AutoStart
            };
            await ElevatedActionDispatcher.ExecuteElevatedAsync(ticket2).ConfigureAwait(false);

            // Enabling restores different start types, 2 for DiagTrack and 3 here. Disabling sets
            // both services to 4.
            var ticket3 = new ElevatedTaskTicket
            {
                ActionType = ElevatedActionType.SetServiceStartType,
                ServiceName = "dmwappushservice",
                ServiceStartType = disable ? 4 : 3 // 4=Disabled, 3=Demand
            };
            var result = await ElevatedActionDispatcher.ExecuteElevatedAsync(ticket3).ConfigureAwait(false);
            
            return result.Success;
        }
    }
}
