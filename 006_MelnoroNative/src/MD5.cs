using System;

namespace Melnoro.Native
{
	public unsafe class MD5 : IDisposable
	{
		void* mContext;

		void Cleanup()
		{
			void* context = mContext;

			if (context != null)
			{
				NativeMethods.MD5_Free(context);

				mContext = null;
			}
		}

		public MD5()
		{
			// If MD5_Initialize throws, the field stays null and the finalizer frees nothing.
			mContext = null;

			mContext = NativeMethods.MD5_Initialize();
		}

		~MD5()
		{
			Dispose(false);
		}

		protected virtual void Dispose(bool disposing)
		{
			Cleanup();
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
