/*
 * One download entry from package details: a path kind and a path.
 */
namespace Melnoro.Net
{
	public class DownloadLocation
	{
		public PathKind Kind
		{
			get;
			set;
		}

		public string Path
		{
			get;
			set;
		}
	}
}
