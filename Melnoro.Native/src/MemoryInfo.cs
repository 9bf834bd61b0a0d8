namespace Melnoro.Native
{
	public static class MemoryInfo
	{
		static ulong mTotalPhysicalMemory;

		static MemoryInfo()
		{
			mTotalPhysicalMemory = NativeMethods.MEM_GetTotalPhysicalMemory();
		}

		/// <summary>
		/// The physical memory free for use now, read from the system on each call.
		/// </summary>
		public static ulong AvailablePhysicalMemory
		{
			get
			{
				return NativeMethods.MEM_GetAvailablePhysicalMemory();
			}
		}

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
