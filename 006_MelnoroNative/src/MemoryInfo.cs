namespace Melnoro.Native
{
	public static class MemoryInfo
	{
		static ulong mTotalPhysicalMemory;

		/// <summary>
		/// Returns the cached static value; reading it does not query the system.
		/// </summary>
		public static ulong TotalPhysicalMemory
		{
			get
			{
				return mTotalPhysicalMemory;
			}
		}
	}
}
