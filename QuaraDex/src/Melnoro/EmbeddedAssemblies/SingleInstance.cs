/*
 * Lets only one process per executable path run Patcher.Initialize. A named mutex derived from a
 * hash of the entry assembly's path decides: the owner runs the initializer, and any later process
 * broadcasts a registered window message so the first instance activates its window, then returns
 * 0.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using Melnoro.UI;
using QuaraDex;

namespace Melnoro.EmbeddedAssemblies
{
	internal static class SingleInstance
    {
		private static readonly string mUniqueInstanceName;
		private static readonly Func<string[], int> mOnFirstInstance;
		private static readonly Func<string[], int> mOnSubsequentInstance;
		/// <summary>
		/// Held in a static field so the mutex stays referenced, and owned, for the life of the
		/// process.
		/// </summary>
		private static Mutex mInstanceMutex;

		public static readonly RegisteredWindowMessage ActivateFirstInstance;

		[STAThread]
		static internal int Main(string[] args)
		{
			if (string.IsNullOrEmpty(mUniqueInstanceName) || mOnFirstInstance == null)
				return -1;

			mInstanceMutex = new System.Threading.Mutex(true, mUniqueInstanceName);
			// Returns immediately: true in the process that owns the mutex, false when another
			// process holds it.
			if (mInstanceMutex.WaitOne(0, true))
			{
				return mOnFirstInstance(args);
			}
			else
			{
				if (mOnSubsequentInstance == null)
					return 0;
				else
					return mOnSubsequentInstance(args);
			}
		}

		static SingleInstance()
		{
			string executableName = System.Reflection.Assembly.GetEntryAssembly().Location;
			byte[] hash = null;
			using (var sha = System.Security.Cryptography.SHA256.Create())
			{
				hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(executableName.ToLowerInvariant()));
			}
			// The path is lower-cased before hashing, so paths differing only in case give the
			// same name; the first 20 of the 32 hash bytes become 40 hex digits, for example byte
			// 0x0a gives "0a".
			mUniqueInstanceName = "DauntlessPatcher_" + string.Concat(hash.Take(20).Select(b => b.ToString("x2")));

			ActivateFirstInstance = new RegisteredWindowMessage(mUniqueInstanceName, Patcher.ActivateMainWindow);

			mOnFirstInstance = (string[] args) =>
			{
				Patcher.Initialize(args);
				return 0;
			};

			mOnSubsequentInstance = (string[] args) =>
			{
				ActivateFirstInstance.BroadcastMessage(IntPtr.Zero, IntPtr.Zero);
				return 0;
			};
		}
	}
}
