using System.Runtime.InteropServices;

namespace RallaTia.Stress;

/// <summary>
/// Constant buffer of the 3D stress shader: time in seconds, width, height, one unused float
/// (16 bytes, the size step of a constant buffer).
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FrameParams
{
    public float Time;
    public float Width;
    public float Height;
    public float Pad;
}

/// <summary>Constant buffer of the benchmark and fur scenes: time, width, height, and one value of the scene's own (16 bytes).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct SceneParams
{
    public float Time;
    public float Width;
    public float Height;
    public float Extra;
}
