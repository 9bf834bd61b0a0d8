using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Melnoro.Core;
using System.Threading;

namespace Melnoro.Net
{
	/// <summary>
	/// Base storage for URI-addressed locations. The path helpers edit the path part of a
	/// UriBuilder with System.IO.Path and turn backslashes into forward slashes. Execution is not
	/// offered: CanExecute is false and both Execute methods return null. Existence checks,
	/// reading, copying, priming and discarding are left to subclasses.
	/// </summary>
	public abstract class UriStorage : IStorage
	{
		public abstract int AccessCostFactor
		{
			get;
		}

		public CacheSemantics CacheSemantics
		{
			get;
			set;
		}

		public virtual bool CanExecute
		{
			get
			{
				return false;
			}
		}

		public virtual string Combine(params string[] pathParts)
		{
			if (pathParts == null || pathParts.Length == 0)
			{
				throw new ArgumentException("The pathParts cannot be null or empty.", "pathParts");
			}

			var builder = new UriBuilder(pathParts[0]);

			var joinedPaths = Path.Combine(builder.Path.ItemToEnumerable().Concat(pathParts.Skip(1)).ToArray()).Replace('\\', '/');
			builder.Path = joinedPaths;

			return builder.ToString();
		}

		public abstract string[] GetDirectories(string path);

		public virtual string GetBaseFilename(string path)
		{
			if (String.IsNullOrEmpty(path))
			{
				throw new ArgumentException("The path cannot be null or empty.", "path");
			}

			var builder = new UriBuilder(path);
			String trimmedPath = builder.Path;
			trimmedPath = (trimmedPath.Length > 0 && (trimmedPath[trimmedPath.Length - 1] == '\\' || trimmedPath[trimmedPath.Length - 1] == '/')) ? trimmedPath.Substring(0, trimmedPath.Length - 1) : trimmedPath;

			return Path.GetFileName(trimmedPath);
		}

		public String GetDirectoryName(string path)
		{
			if (String.IsNullOrEmpty(path))
			{
				throw new ArgumentException("The path cannot be null or empty.", "path");
			}

			var builder = new UriBuilder(path);

			// For example, the path "/a/b.json" becomes "/a"; the scheme, host and port are kept.
			builder.Path = Path.GetDirectoryName(builder.Path).Replace('\\', '/');

			return builder.ToString();
		}

		public abstract void CopyTo(string sourceFile, string localTargetPath, long expectedFileSize, CancellationToken? cancellationToken, Action<long> progress);

		public abstract bool Exists(string path);

		public abstract void Prime(string file, long expectedFileSize, Action<long> progress, Action onComplete);

		public abstract Stream OpenRead(string path, CancellationToken? cancellationToken, ref long fileSize);

		public virtual IRunningProcess Execute(string executable, ProcessFlags processFlags, IEnumerable<string> arguments)
		{
			return null;
		}

		public virtual IRunningProcess ExecuteCompleteArguments(string executable, ProcessFlags processFlags, string arguments)
		{
			return null;
		}

		/// <summary>
		/// Discards the current cache for the specified path.
		/// </summary>
		/// <param name="path">The path to discard the cache of.</param>
		public abstract void Discard(string path);
	}
}
