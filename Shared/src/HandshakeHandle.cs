using global::System.Runtime.InteropServices;

namespace Shared;

/// <summary>
/// Owns a native handshake; zero means none, so zenmevel_handshake_free never receives zero.
/// </summary>
public sealed class HandshakeHandle : SafeHandle
{
    public HandshakeHandle() : base(0, true) { }
    public override bool IsInvalid => this.handle == 0;
    protected override bool ReleaseHandle() { ZenmevelNative.zenmevel_handshake_free(this.handle); return true; }
}
