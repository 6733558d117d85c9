using System.Buffers.Binary;

namespace Shared;

/// <summary>DPAPI over the vault of the native core: user or machine scope, the scope readable from the blob.</summary>
public static class Dpapi
{
    private const uint MachineFlag = 0x4;

    public static byte[] Protect(byte[] data, string description) => Seal(false, data, description);

    public static byte[] ProtectMachine(byte[] data, string description) => Seal(true, data, description);

    /// <summary>Opens a blob of either scope.</summary>
    public static unsafe byte[] UnprotectAny(byte[] blob)
    {
        ZenmevelNative.ZenmevelBufferNative output = default;
        fixed (byte* p = blob)
        {
            ZenmevelException.Check(ZenmevelNative.zenmevel_vault_unprotect(p, (nuint)blob.Length, &output));
        }
        return ZenmevelNative.TakeBuffer(output);
    }

    /// <summary>The flags word at offset 40 of the blob carries the machine scope.</summary>
    public static bool IsMachineProtected(byte[] blob)
        => blob.Length >= 44 && (BinaryPrimitives.ReadUInt32LittleEndian(blob.AsSpan(40)) & MachineFlag) != 0;

    private static unsafe byte[] Seal(bool machine, byte[] data, string description)
    {
        ZenmevelNative.ZenmevelBufferNative output = default;
        fixed (byte* p = data)
        {
            ZenmevelException.Check(ZenmevelNative.zenmevel_vault_protect(machine, description, p, (nuint)data.Length, &output));
        }
        return ZenmevelNative.TakeBuffer(output);
    }
}
