/*
 * Lists connected Bluetooth devices with battery levels by joining two sources: a WinRT query for
 * connected classic and Low Energy endpoints, and a SetupAPI walk over device nodes that reads a
 * battery property. The container Guid links the two, and ReadBatteries reads only nodes whose
 * container belongs to a connected endpoint. Both phases share one token that cancels after four
 * seconds. A timeout or one of the listed platform exceptions yields an empty list. Otherwise the
 * endpoints, the container-to-level map and GuessIcon go to ConnectedBatteryPolicy.Select, which
 * builds the result.
 */
using System.Runtime.InteropServices;

namespace SydaFen.Services;

public static class BluetoothBatteryService
{
    private const string Connected = "System.Devices.Aep.IsConnected";
    /// <summary>
    /// ExtractContainerId tries these keys in this order, and the first one that yields a non-empty
    /// Guid wins.
    /// </summary>
    private static readonly string[] ContainerProperties =
    [
        "System.Devices.Aep.ContainerId",
        "System.Devices.ContainerId",
    ];
    private static readonly Guid BatteryFormat = new("104ea319-6ee2-4701-bd47-8ddbf425bbe5");
    private static readonly Guid ContainerFormat = new("8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c");

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceNode { public uint Size; public Guid Class; public uint Instance; public nint Reserved; }
    [StructLayout(LayoutKind.Sequential)]
    private struct PropertyKey { public Guid Format; public uint Id; }
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetClassDevsW", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern nint SetupDiGetClassDevs(nint cls, string? enumerator, nint parent, uint flags);
    [DllImport("setupapi.dll")]
    private static extern bool SetupDiEnumDeviceInfo(nint set, uint index, ref DeviceNode node);
    [DllImport("setupapi.dll", ExactSpelling = true)]
    private static extern bool SetupDiGetDevicePropertyW(nint set, ref DeviceNode node, ref PropertyKey key, out uint type, byte[]? bytes, uint size, out uint required, uint flags);
    [DllImport("setupapi.dll")]
    private static extern bool SetupDiDestroyDeviceInfoList(nint set);

    /// <summary>
    /// Blocks the calling thread until the async query finishes, and gets an empty list rather than
    /// an exception when the four-second timeout fires.
    /// </summary>
    public static List<BluetoothDeviceInfo> GetConnectedBluetoothDevices()
        => GetConnectedBluetoothDevicesAsync().GetAwaiter().GetResult();

    internal static async Task<List<BluetoothDeviceInfo>> GetConnectedBluetoothDevicesAsync(
        CancellationToken cancellation = default)
    {
        // Linked so that either the caller's token or the four-second timer cancels both WinRT
        // queries and the SetupAPI loop.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(4));
        try
        {
            // Only requested properties are fetched by the query, so every key read below must be
            // listed here.
            var props = new[] { Connected, "System.Devices.Aep.ContainerId", "System.Devices.ContainerId" };
            var classicTask = Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(
                Windows.Devices.Bluetooth.BluetoothDevice.GetDeviceSelectorFromConnectionStatus(
                    Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected),
                props,
                Windows.Devices.Enumeration.DeviceInformationKind.AssociationEndpoint).AsTask(timeout.Token);
            var lowEnergyTask = Windows.Devices.Enumeration.DeviceInformation.FindAllAsync(
                Windows.Devices.Bluetooth.BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(
                    Windows.Devices.Bluetooth.BluetoothConnectionStatus.Connected),
                props,
                Windows.Devices.Enumeration.DeviceInformationKind.AssociationEndpoint).AsTask(timeout.Token);
            // Both queries run at the same time, and their results are flattened into one sequence
            // below.
            var groups = await Task.WhenAll(classicTask, lowEnergyTask).ConfigureAwait(false);
            var connected = groups.SelectMany(group => group).Select(device =>
            {
                // The property arrives boxed, and only a boxed true counts; a missing key, null or
                // false leave the device marked not connected.
                bool isConnected = device.Properties.TryGetValue(Connected, out var value) && value is true;
                return new ConnectedBatteryDevice(device.Id, device.Name,
                    ExtractContainerId(device.Properties), isConnected);
            }).ToArray();
            // Empty Guids are dropped because they cannot match a device node, and the HashSet
            // reads a container shared by several endpoints only once.
            var containers = connected
                .Where(device => device.Connected && device.Container != Guid.Empty)
                .Select(device => device.Container)
                .ToHashSet();
            return ConnectedBatteryPolicy.Select(
                connected, ReadBatteries(containers, timeout.Token), GuessIcon);
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            // Only a timeout reaches this path, because the filter lets a cancellation asked for
            // by the caller propagate.
            return [];
        }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException
            or InvalidOperationException or ArgumentException)
        {
            App.Log("(battery) connected-device query unavailable: " + ex.GetType().Name);
            return [];
        }
    }

    /// <summary>
    /// A Guid-typed value is returned directly, and a string value is parsed; empty or unparsable
    /// values fall through to the next key and finally to Guid.Empty.
    /// </summary>
    private static Guid ExtractContainerId(IReadOnlyDictionary<string, object?> properties)
    {
        foreach (string key in ContainerProperties)
        {
            if (properties.TryGetValue(key, out object? raw) && raw is not null)
            {
                if (raw is Guid id && id != Guid.Empty)
                    return id;
                if (Guid.TryParse(raw.ToString(), out id) && id != Guid.Empty)
                    return id;
            }
        }
        return Guid.Empty;
    }
    private static Dictionary<Guid, int> ReadBatteries(
        HashSet<Guid> connectedContainers, CancellationToken token)
    {
        var result = new Dictionary<Guid, int>();
        if (connectedContainers.Count == 0) return result;
        nint set = SetupDiGetClassDevs(0, null, 0, 2 | 4);
        // A handle of -1 signals failure, which yields an empty map.
        if (set == new nint(-1)) return result;
        try
        {
            // Size must hold the marshalled struct size before SetupDiEnumDeviceInfo fills the
            // node, and the same node is reused for every index.
            var node = new DeviceNode { Size = (uint)Marshal.SizeOf<DeviceNode>() };
            var containerKey = new PropertyKey { Format = ContainerFormat, Id = 2 };
            var batteryKey = new PropertyKey { Format = BatteryFormat, Id = 2 };
            // Stops when enumeration reports no more items or after 4096 nodes, whichever comes
            // first.
            for (uint index = 0; index < 4096 && SetupDiEnumDeviceInfo(set, index, ref node); index++)
            {
                // A timeout during the walk surfaces as OperationCanceledException, which the
                // caller's filter turns into an empty list.
                token.ThrowIfCancellationRequested();
                byte[]? value = Read(set, ref node, ref containerKey, out uint type);
                // Only type code 13 with exactly 16 bytes is accepted, since new Guid(byte[])
                // needs 16 bytes.
                if (type != 13 || value is null || value.Length != 16)
                    continue;
                var container = new Guid(value);
                // Once a container has a level, later nodes sharing it are skipped. A node whose
                // battery read fails records nothing, so a sibling node can still supply the
                // level.
                if (!connectedContainers.Contains(container) || result.ContainsKey(container))
                    continue;
                byte[]? battery = Read(set, ref node, ref batteryKey, out type);
                int level = battery is null ? -1 : ConnectedBatteryPolicy.Percent(type, battery);
                // 0 is a real critical battery, not an absent property.
                if (level >= 0) result[container] = level;
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
        return result;
    }
    /// <summary>
    /// The first call passes a null buffer only to learn the needed size, and its return value is
    /// ignored. A size of 0 or above 64 bytes counts as absent. The second call fills the buffer,
    /// and its success decides between returning the bytes and returning null.
    /// </summary>
    private static byte[]? Read(nint set, ref DeviceNode node, ref PropertyKey key, out uint type)
    {
        SetupDiGetDevicePropertyW(set, ref node, ref key, out type, null, 0, out uint required, 0);
        if (required is > 64 or 0) return null;
        var result = new byte[(int)required];
        return SetupDiGetDevicePropertyW(
            set, ref node, ref key, out type, result, required, out _, 0) ? result : null;
    }
    private static string GuessIcon(string name)
    {
        string n = name.ToLowerInvariant();
        if (new[] { "head", "airpod", "ear", "buds", "wh-", "wf-", "耳机" }.Any(n.Contains)) return "🎧";
        if (new[] { "mouse", "trackpad", "鼠" }.Any(n.Contains)) return "🖱\uFE0F";
        if (new[] { "keyboard", "keychron", "键" }.Any(n.Contains)) return "⌨\uFE0F";
        if (new[] { "phone", "手机" }.Any(n.Contains)) return "📱";
        return "🔋";
    }
}
