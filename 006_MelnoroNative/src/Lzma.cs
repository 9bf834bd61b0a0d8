namespace Melnoro.Native
{
	public static class Lzma
	{
		/// <summary>
		/// Writable static field; an assignment affects every later reader here.
		/// </summary>
		public static int DefaultCompressionLevel = 4;
	}
}
