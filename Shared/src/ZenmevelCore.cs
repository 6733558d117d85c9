namespace Shared;

public sealed class ZenmevelException(ZenmevelStatus status) : Exception
{
	public ZenmevelStatus Status { get; } = status;

	public static int Check(int result)
	{
		// Negative results carry the status negated, so -3 throws with status 3; zero and positive
		// values are returned unchanged.
		if (result < 0)
			throw new ZenmevelException((ZenmevelStatus)(-result));
		return result;
	}
}

public static class ZenmevelCore
{
	/// <summary>
	/// A null native string yields an empty version.
	/// </summary>
	public static string Version => System.Runtime.InteropServices.Marshal.PtrToStringUTF8(ZenmevelNative.zenmevel_version()) ?? string.Empty;
}
