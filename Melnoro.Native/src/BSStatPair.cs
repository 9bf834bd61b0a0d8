/*
 * Pairs one native counter's name with its value, both fixed at construction and exposed
 * read-only.
 */
namespace Melnoro.Native
{
	public class BSStatPair
	{
		string mName;
		ulong mStat;

		internal BSStatPair(string name, ulong stat)
		{
			mName = name;
			mStat = stat;
		}

		public string Name
		{
			get
			{
				return mName;
			}
		}

		public ulong Stat
		{
			get
			{
				return mStat;
			}
		}
	}
}
