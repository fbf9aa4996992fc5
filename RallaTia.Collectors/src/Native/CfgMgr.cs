using System.Runtime.InteropServices;

namespace RallaTia.Collectors.Native;

/// <summary>
/// PCI Express link state from the device tree: a card or riser that trains below its own
/// maximum can't announce it in WMI. Width counts only, never speed.
/// </summary>
public static class CfgMgr
{
    private static readonly Guid PciDevice = new("3AB22E31-8264-4b4e-9AF5-A8D2D8E33E62");

    /// <param name="CurrentSpeed">DEVPKEY_PciDevice_CurrentLinkSpeed.</param>
    /// <param name="CurrentWidth">DEVPKEY_PciDevice_CurrentLinkWidth.</param>
    /// <param name="MaxSpeed">DEVPKEY_PciDevice_MaxLinkSpeed.</param>
    /// <param name="MaxWidth">DEVPKEY_PciDevice_MaxLinkWidth.</param>
    public sealed record Link(uint CurrentSpeed, uint CurrentWidth, uint MaxSpeed, uint MaxWidth);

    /// <summary>
    /// Link state of whichever node the PNP instance id points at. A node without link
    /// properties of its own — a bridge, usually — is followed to its parent, up to five
    /// levels; everything else stays <c>null</c>.
    /// </summary>
    public static Link? PcieLinkOf(string pnpDeviceId)
    {
        // A device id that can't be located gives null rather than an exception.
        if (CM_Locate_DevNodeW(out var node, pnpDeviceId, 0) != 0) return null;

        // Five nodes are checked in all: the starting node and up to four ancestors. A failed
        // parent lookup, as at the root, also ends with null.
        for (var depth = 0; depth < 5; depth++)
        {
            var maxSpeed  = U32(node, 11);
            var maxWidth  = U32(node, 12);
            var curSpeed  = U32(node, 9);
            var curWidth  = U32(node, 10);

            // A node counts only when both widths are nonzero. A missing speed is reported as 0
            // instead of rejecting the node.
            if (maxWidth is > 0 && curWidth is > 0) return new(curSpeed ?? 0, curWidth.Value, maxSpeed ?? 0, maxWidth.Value);
            if (CM_Get_Parent(out var parent, node, 0) != 0) return null;
            node = parent;
        }
        return null;
    }

    private static uint? U32(uint node, uint pid)
    {
        var key  = new DEVPROPKEY { fmtid = PciDevice, pid = pid };
        uint size = 4;
        var buf  = new byte[4];
        // size is in/out. Anything other than exactly four bytes back, including a larger
        // property, counts as absent.
        return CM_Get_DevNode_PropertyW(node, ref key, out _, buf, ref size, 0) == 0 && size == 4
            ? BitConverter.ToUInt32(buf)
            : null;
    }

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint devInst, string deviceId, uint flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_Parent(out uint parent, uint devInst, uint flags);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Get_DevNode_PropertyW(uint devInst, ref DEVPROPKEY key, out uint type,
        byte[] buffer, ref uint size, uint flags);

    [StructLayout(LayoutKind.Sequential)]
    private struct DEVPROPKEY
    {
        public Guid fmtid;
        public uint pid;
    }
}
