namespace Melnoro.Native
{
	public static class Lzma2
	{
		/// <summary>
		/// Writable static field; one assignment changes it for all callers.
		/// </summary>
		public static int DefaultCompressionLevel = 4;
	}
}
