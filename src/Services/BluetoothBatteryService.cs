/*
 * Reports battery levels for Bluetooth devices that are already connected by joining two sources:
 * a device enumeration of connected classic and LE endpoints with their container ids, and a
 * SetupAPI walk over present device nodes that reads each node's container and battery properties.
 * Only containers of connected endpoints are looked up. The endpoints, the container-to-percent
 * map and GuessIcon then go to ConnectedBatteryPolicy.Select, which builds the result.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace SydaFen.Services;

/// <summary>
/// 读取当前已连接蓝牙外设的电量。Windows 已固件/标准 Service 报告的 GATT+经典
/// 电池都暴露为 SetupAPI 设备接口属性：
/// DEVPKEY_Bluetooth_Battery = {104EA319-6EE2-4701-BD47-8DDBF425BBE5}, 2。
///
/// 不会为了电量而主动配对/连接任何未知设备；只有系统或蓝牙附件自己建立连接后才出现。
/// 没有公开标准或报告值无效的设备直接忽略。
/// </summary>
public static class BluetoothBatteryService
{
    /// <summary>
    /// Property-key formats for the SetupAPI reads; both values sit at property id 2 under their
    /// format.
    /// </summary>
    private static readonly Guid BatteryFormat = new("104ea319-6ee2-4701-bd47-8ddbf425bbe5");
    private static readonly Guid ContainerFormat = new("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c");
    private static readonly string[] ContainerProperties =
    {
        "System.Devices.Aep.ContainerId",
        "System.Devices.ContainerId",
    };
    private const string Connected = "System.Devices.Aep.IsConnected";

    /// <summary>
    /// Together these flags list every device class but only devices currently present;
    /// DEVPROP_TYPE_GUID is the type tag a container property must carry to be accepted.
    /// </summary>
    private const uint DIGCF_PRESENT = 0x2;
    private const uint DIGCF_ALLCLASSES = 0x4;
    private const uint DEVPROP_TYPE_GUID = 0x0D;
    private static readonly IntPtr InvalidHandle = new(-1);

    /// <summary>
    /// Blocking wrapper that passes no cancellation token, so only the four-second timeout bounds
    /// the wait.
    /// </summary>
    public static List<BluetoothDeviceInfo> GetConnectedBluetoothDevices() =>
        GetConnectedBluetoothDevicesAsync().GetAwaiter().GetResult();

    internal static async Task<List<BluetoothDeviceInfo>> GetConnectedBluetoothDevicesAsync(CancellationToken cancellation = default)
    {
        // The async enumeration may never complete; bound it with a short timeout
        // linked to the caller's cancellation.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            var queryProps = new[] { Connected, "System.Devices.Aep.ContainerId", "System.Devices.ContainerId" };
            var classic = DeviceInformation.FindAllAsync(
                BluetoothDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected),
                queryProps, DeviceInformationKind.AssociationEndpoint).AsTask(timeout.Token);
            var low = DeviceInformation.FindAllAsync(
                BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected),
                queryProps, DeviceInformationKind.AssociationEndpoint).AsTask(timeout.Token);
            // The classic and LE queries run concurrently under one token, so a timeout in either
            // ends the whole call.
            var collections = await Task.WhenAll(classic, low).ConfigureAwait(false);
            // Connected is true only when the flag is present and boxed as true; a missing or
            // non-boolean value gives false.
            var shown = collections.SelectMany(g => g)
                .Select(d => new ConnectedBatteryDevice(d.Id, d.Name, ExtractContainerId(d.Properties),
                    d.Properties.TryGetValue(Connected, out object? v) && v is true))
                .ToArray();
            // Disconnected endpoints and empty container ids are left out, so ReadBatteries never
            // searches for them; the set also merges classic and LE endpoints that share a
            // container.
            var containers = new HashSet<Guid>(
                shown.Where(d => d.Connected && d.Container != Guid.Empty).Select(d => d.Container));
            var batteries = ReadBatteries(containers, timeout.Token);
            return ConnectedBatteryPolicy.Select(shown, batteries, GuessIcon);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Only the internal timeout lands here and yields an empty list; a cancellation
            // requested by the caller propagates.
            return new();
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            App.Log("(battery) connected-device query unavailable: " + ex.GetType().Name);
            return new();
        }
    }

    /// <summary>
    /// Returns the first non-empty GUID, accepting either a boxed Guid or any value whose text
    /// parses as one; Guid.Empty means none was found.
    /// </summary>
    private static Guid ExtractContainerId(IReadOnlyDictionary<string, object> properties)
    {
        foreach (string key in ContainerProperties)
            if (properties.TryGetValue(key, out object? value) && value is not null)
            {
                if (value is Guid guid && guid != Guid.Empty) return guid;
                if (Guid.TryParse(value.ToString(), out Guid parsed) && parsed != Guid.Empty) return parsed;
            }
        return Guid.Empty;
    }

    private static Dictionary<Guid, int> ReadBatteries(HashSet<Guid> connectedContainers, CancellationToken token)
    {
        var result = new Dictionary<Guid, int>();
        // With no connected container there is nothing to match, so the SetupAPI device list is
        // never opened.
        if (connectedContainers.Count == 0) return result;
        IntPtr set = SetupDiGetClassDevs(IntPtr.Zero, null, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
        if (set == InvalidHandle) return result;
        try
        {
            var info = new DeviceNode { Size = (uint)Marshal.SizeOf<DeviceNode>() };
            var containerKey = new PropertyKey { Format = ContainerFormat, Id = 2 };
            var batteryKey = new PropertyKey { Format = BatteryFormat, Id = 2 };
            // The loop ends when SetupDiEnumDeviceInfo returns false past the last node, or after
            // 4096 nodes at most.
            for (uint index = 0; index < 4096 && SetupDiEnumDeviceInfo(set, index, ref info); index++)
            {
                // A cancellation here surfaces as OperationCanceledException to the caller, and
                // the finally block still frees the list.
                token.ThrowIfCancellationRequested();
                byte[]? container = Read(set, ref info, ref containerKey, out uint type);
                if (type != DEVPROP_TYPE_GUID || container is not { Length: 16 })
                    continue;
                var containerId = new Guid(container);
                // ContainsKey only skips containers that already hold a valid percent, so when one
                // node's battery value is rejected, a later node of the same container can still
                // supply it.
                if (!connectedContainers.Contains(containerId) || result.ContainsKey(containerId)) continue;
                byte[]? battery = Read(set, ref info, ref batteryKey, out type);
                // ConnectedBatteryPolicy.Percent decides validity; any negative value, including
                // -1 for a missing property, records nothing.
                int percent = battery is null ? -1 : ConnectedBatteryPolicy.Percent(type, battery);
                if (percent >= 0) result[containerId] = percent;
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return result;
    }

    /// <summary>
    /// Two-call pattern: the first call passes no buffer only to learn the required size, sizes of
    /// 0 or above 64 bytes are refused, and the second call fills an exact-size buffer, returning
    /// null on failure.
    /// </summary>
    private static byte[]? Read(IntPtr set, ref DeviceNode node, ref PropertyKey key, out uint type)
    {
        _ = SetupDiGetDevicePropertyW(set, ref node, ref key, out type, null, 0, out uint required, 0);
        if (required is > 64 or 0) return null;
        var bytes = new byte[required];
        return SetupDiGetDevicePropertyW(set, ref node, ref key, out type, bytes, required, out _, 0) ? bytes : null;
    }

    /// <summary>
    /// Lower-cased substrings are tested in a fixed order, so the headphone check wins first: any
    /// name containing "ear", such as "Gear", gets 🎧, and names matching nothing get 🔋.
    /// </summary>
    private static string GuessIcon(string name)
    {
        string lower = name.ToLowerInvariant();
        if (new[] { "head", "airpod", "ear", "buds", "wh-", "wf-", "耳机" }.Any(lower.Contains)) return "🎧";
        if (new[] { "mouse", "trackpad", "鼠" }.Any(lower.Contains)) return "🖱️";
        if (new[] { "keyboard", "keychron", "键" }.Any(lower.Contains)) return "⌨️";
        if (new[] { "phone", "手机" }.Any(lower.Contains)) return "📱";
        return "🔋";
    }

    /// <summary>
    /// Sequential layouts for the SetupAPI device-info and property-key structures; Size must hold
    /// the marshaled struct size before enumeration.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct DeviceNode { public uint Size; public Guid Class; public uint Instance; public IntPtr Reserved; }
    [StructLayout(LayoutKind.Sequential)] private struct PropertyKey { public Guid Format; public uint Id; }
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern IntPtr SetupDiGetClassDevs(IntPtr cls, string? enumerator, IntPtr parent, uint flags);
    [DllImport("setupapi.dll")] private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref DeviceNode node);
    [DllImport("setupapi.dll", ExactSpelling = true)]
    private static extern bool SetupDiGetDevicePropertyW(IntPtr set, ref DeviceNode node, ref PropertyKey key,
        out uint type, byte[]? bytes, uint size, out uint required, uint flags);
    [DllImport("setupapi.dll")] private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
}
