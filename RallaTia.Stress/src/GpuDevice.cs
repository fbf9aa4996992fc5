using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace RallaTia.Stress;

/// <summary>
/// Choix de l'adaptateur, partage par les deux benchs GPU : Software exclu, plus grosse VRAM dediee.
/// </summary>
public static class GpuDevice
{
    /// <summary>
    /// L'adaptateur cede a l'appelant (using obligatoire), avec son nom et sa VRAM dediee.
    /// </summary>
    public static IDXGIAdapter1? BestAdapter(out string name, out long vram)
    {
        name = "?";
        vram = 0;
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        IDXGIAdapter1? best = null;
        for (uint i = 0; factory.EnumAdapters1(i, out var ada).Success; i++)
        {
            var desc = ada.Description1;
            // Skips adapters with the software flag and any whose dedicated memory is not strictly
            // above the best so far. Since vram starts at 0, adapters reporting no dedicated
            // memory are never chosen, ties keep the first enumerated, and the result can be null.
            if ((desc.Flags & AdapterFlags.Software) != 0 || (long)desc.DedicatedVideoMemory <= vram)
            {
                ada.Dispose();
                continue;
            }
            // Only one adapter stays alive; every rejected or replaced one is released.
            best?.Dispose();
            best = ada;
            name = desc.Description;
            vram = (long)desc.DedicatedVideoMemory;
        }
        return best;
    }

    public static (ID3D11Device Device, ID3D11DeviceContext Context) Create(IDXGIAdapter1 adapter)
    {
        var featureLevels = new[] { FeatureLevel.Level_11_1, FeatureLevel.Level_11_0 };
        // D3D11 requires DriverType.Unknown when an explicit adapter is passed. CheckError throws
        // if neither 11.1 nor 11.0 is available.
        D3D11.D3D11CreateDevice(adapter, DriverType.Unknown,
            DeviceCreationFlags.BgraSupport, featureLevels, out ID3D11Device device,
            out ID3D11DeviceContext ctx).CheckError();
        return (device, ctx);
    }

    // TDR / device lost.
    public static bool IsDeviceLost(int hr) =>
        (uint)hr is 0x887A0005u or 0x887A0006u or 0x887A0007u or 0x887A0020u;
}
