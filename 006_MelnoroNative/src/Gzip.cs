namespace Melnoro.Native
{
	public static class Gzip
	{
		/// <summary>
		/// A writable static field, so any assignment changes it process-wide.
		/// </summary>
		public static int DefaultCompressionLevel = 9;
	}
}
