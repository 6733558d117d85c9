using global::System.Runtime.InteropServices;

namespace Shared;

/// <summary>
/// Owns a native opener; zero means none, so zenmevel_opener_free never receives zero.
/// </summary>
public sealed class OpenerHandle : SafeHandle
{
    public OpenerHandle() : base(0, true) { }
    public override bool IsInvalid => this.handle == 0;
    protected override bool ReleaseHandle() { ZenmevelNative.zenmevel_opener_free(this.handle); return true; }
}
