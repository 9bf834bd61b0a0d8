/*
 * Wraps a native MD5 context: the constructor creates it, Update feeds it bytes, GetDigest fills a
 * new 16-byte array with the digest, and Dispose or the finalizer frees it.
 */
using System;

namespace Melnoro.Native
{
	public unsafe class MD5 : IDisposable
	{
		void* mContext;

		void Cleanup()
		{
			if (mContext != null)
			{
				NativeMethods.MD5_Free(mContext);

				// Nulling the pointer keeps a later Dispose or the finalizer from freeing it
				// twice.
				mContext = null;
			}
		}

		public MD5()
		{
			mContext = NativeMethods.MD5_Initialize();
		}

		public void Update(byte[] data, int offset, int count)
		{
			fixed (byte* bytes = data)
			{
				NativeMethods.MD5_Update(mContext, bytes + offset, (ulong)count);
			}
		}

		/// <summary>
		/// The 16-byte digest of the data so far.
		/// </summary>
		public byte[] GetDigest()
		{
			byte[] digest = new byte[16];
			fixed (byte* bytes = digest)
			{
				NativeMethods.MD5_GetDigest(mContext, bytes);
			}

			return digest;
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
