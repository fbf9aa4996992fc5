/*
 * Reports the connected Wi-Fi network by opening a WLAN client session, listing its interfaces and
 * taking the first one whose state is connected. For that interface, Query fetches the current
 * connection, channel and RSSI, copying each native block into a managed array and freeing it at
 * once. The interface list and client handle are released in finally on every exit, including the
 * early returns. Null means no connected interface, or a failure along the way.
 */
using System.Runtime.InteropServices;
using System.Text;
using RallaTia.Core.Model;

namespace RallaTia.Collectors.Native;

/// <summary>The connected Wi-Fi network through the native WLAN API.</summary>
public static class Wlan
{
    /// <summary>Signal, RSSI, channel and band of the first connected interface; null without Wi-Fi or on failure.</summary>
    public static WifiInfo? Current()
    {
        // Both start as Zero so finally frees only what was actually obtained.
        IntPtr client = IntPtr.Zero, list = IntPtr.Zero;
        try
        {
            // Asks for client version 2; any nonzero return is a Win32 error code.
            if (WlanOpenHandle(2, IntPtr.Zero, out _, out client) != 0) return null;
            if (WlanEnumInterfaces(client, IntPtr.Zero, out list) != 0) return null;
            // The list's first DWORD is the number of entries.
            int count = Marshal.ReadInt32(list);
            // WLAN_INTERFACE_INFO_LIST: two DWORDs, then 532-byte entries (GUID, 256 WCHAR, state).
            for (int i = 0; i < count; i++)
            {
                // Entries follow the two header DWORDs and are 16 + 512 + 4 bytes long, so i = 1
                // starts at list + 540.
                IntPtr entry = list + 8 + i * 532;
                var guid = Marshal.PtrToStructure<Guid>(entry);
                // The state DWORD sits after the GUID and the 256-WCHAR description.
                if (Marshal.ReadInt32(entry + 528) != 1 /* connected */) continue;
                var conn = Query(client, guid, 7 /* current_connection */);
                if (conn is null) continue;
                // The SSID length is capped at 32, and Math.Max below stops a negative value from
                // reaching GetString.
                int ssidLen = Math.Min(32, BitConverter.ToInt32(conn, 520));
                // Channel and RSSI are optional: if either query fails, only that field becomes
                // null.
                int? channel = Query(client, guid, 8 /* channel_number */) is { } ch ? BitConverter.ToInt32(ch, 0) : null;
                int? rssi = Query(client, guid, 25 /* rssi */) is { } rs ? BitConverter.ToInt32(rs, 0) : null;
                // Channels 1–14 are labelled 2.4 GHz and any higher channel 5 GHz, so channel 36
                // gives "5 GHz".
                return new WifiInfo
                {
                    Ssid = Encoding.UTF8.GetString(conn, 524, Math.Max(0, ssidLen)),
                    SignalPercent = BitConverter.ToInt32(conn, 576),
                    RssiDbm = rssi,
                    Channel = channel,
                    Band = channel is null ? null : channel <= 14 ? "2.4 GHz" : "5 GHz",
                };
            }
            return null;
        }
        catch { return null; }
        finally
        {
            // The inner try keeps a cleanup failure from escaping finally.
            try
            {
                if (list != IntPtr.Zero) WlanFreeMemory(list);
                if (client != IntPtr.Zero) WlanCloseHandle(client, IntPtr.Zero);
            }
            catch { }
        }
    }

    private static byte[]? Query(IntPtr client, Guid iface, int opcode)
    {
        // On failure nothing was allocated, so data is neither copied nor freed.
        if (WlanQueryInterface(client, ref iface, opcode, IntPtr.Zero, out int size, out IntPtr data, IntPtr.Zero) != 0) return null;
        try
        {
            // The finally below frees the native block even if the copy throws.
            var b = new byte[size];
            Marshal.Copy(data, b, 0, size);
            return b;
        }
        finally { WlanFreeMemory(data); }
    }

    [DllImport("wlanapi.dll")] private static extern int WlanOpenHandle(uint version, IntPtr reserved, out uint negotiated, out IntPtr client);
    [DllImport("wlanapi.dll")] private static extern int WlanCloseHandle(IntPtr client, IntPtr reserved);
    [DllImport("wlanapi.dll")] private static extern int WlanEnumInterfaces(IntPtr client, IntPtr reserved, out IntPtr list);
    [DllImport("wlanapi.dll")] private static extern int WlanQueryInterface(IntPtr client, ref Guid iface, int opcode, IntPtr reserved, out int size, out IntPtr data, IntPtr valueType);
    [DllImport("wlanapi.dll")] private static extern void WlanFreeMemory(IntPtr memory);
}
