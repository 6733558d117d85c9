using global::System.Runtime.InteropServices;

namespace Shared;

/// <summary>
/// Owns a native sealer; zero means none, so zenmevel_sealer_free never receives zero.
/// </summary>
public sealed class SealerHandle : SafeHandle
{
    public SealerHandle() : base(0, true) { }
    public override bool IsInvalid => this.handle == 0;
    protected override bool ReleaseHandle() { ZenmevelNative.zenmevel_sealer_free(this.handle); return true; }
}
