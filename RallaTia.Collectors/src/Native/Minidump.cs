namespace RallaTia.Collectors.Native;

/// <summary>
/// The stop code and its four parameters from a kernel minidump (C:\Windows\Minidump\*.dmp):
/// the DUMP_HEADER of a 64-bit ("PAGEDU64") or 32-bit ("PAGEDUMP") dump.
/// </summary>
public static class Minidump
{
    public sealed class Info
    {
        public uint BugCheck { get; init; }
        public IEnumerable<ulong> Parameters { get; init; } = [];
        /// <summary>Not read from the header: left null.</summary>
        public string? SuspectedDriver { get; init; }
    }

    /// <summary>Null for a file that is not a kernel dump, is truncated or cannot be read.</summary>
    public static Info? Read(string path)
    {
        try
        {
            using var br = new BinaryReader(File.OpenRead(path));
            if (br.BaseStream.Length < 0x60) return null;
            var sig = new string(br.ReadChars(8));
            if (sig == "PAGEDU64")
            {
                br.BaseStream.Position = 0x38;
                uint code = br.ReadUInt32();
                br.BaseStream.Position = 0x40;
                return new Info { BugCheck = code, Parameters = [br.ReadUInt64(), br.ReadUInt64(), br.ReadUInt64(), br.ReadUInt64()] };
            }
            if (sig == "PAGEDUMP")
            {
                br.BaseStream.Position = 0x28;
                uint code = br.ReadUInt32();
                return new Info { BugCheck = code, Parameters = [br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32(), br.ReadUInt32()] };
            }
            return null;
        }
        catch { return null; }
    }
}
