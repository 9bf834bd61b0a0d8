/*
 * Parses artifact paths of the form name, date, time and changelist into separate fields, and
 * compares the results. The constructor tries the pattern on the full path. If it fails, it falls
 * back to the bare file name with no date or changelist. Equals requires every field to match,
 * with names compared case-insensitively. Proximate also accepts a field that is missing on one
 * side only.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Melnoro.Core;

namespace Melnoro.Artifacts {
	public class ArtifactName : IEquatable<ArtifactName>, IComparable<ArtifactName> {
		public string Name { get; private set; }
		public DateTime? BuildDate { get; private set; }
		public uint? Changelist { get; private set; }
		public string OriginalName { get; private set; }

		public string BaseName {
			get {
				return Path.GetFileName(OriginalName);
			}
		}

		/// <summary>
		/// Allows an optional directory prefix. After it come the name, a hyphenated date, a
		/// hyphenated time and a numeric changelist, each separated by '-' or '_'.
		/// </summary>
		static readonly Regex getParts = new Regex(@"^(.*[\\/])?(?<name>[^\\/]+)[-_](?<date>\d{4}-\d{1,2}-\d{1,2})[-_](?<time>\d{1,2}-\d{1,2}-\d{2})[-_](?<changelist>\d+)$", RegexOptions.Compiled | RegexOptions.ExplicitCapture);

		public ArtifactName(string name) {
			OriginalName = name;

			var m = getParts.Match(name);

			if (m.Success) {
				Name = m.Groups["name"].Value.Replace('-', ' ').Replace('_', ' ');
				Changelist = uint.Parse(m.Groups["changelist"].Value);
				// Turns the time's hyphens into colons and joins it to the date with "T", so
				// DateTime.Parse reads it as a date and time.
				BuildDate = DateTime.Parse(m.Groups["date"].Value + "T" + m.Groups["time"].Value.Replace('-', ':'));
			} else {
				Name = BaseName.Replace('-', ' ').Replace('_', ' ');
				Changelist = null;
				BuildDate = null;
			}
		}

		public ArtifactName(ArtifactName other) {
			OriginalName = other.OriginalName;
			Name = other.Name;
			BuildDate = other.BuildDate;
			Changelist = other.Changelist;
		}

		public override bool Equals(object other) {
			return Equals(other as ArtifactName);
		}

		public override int GetHashCode() {
			return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Name) | BuildDate.GetHashCode() | Changelist.GetHashCode();
		}

		/// <summary>
		/// Two non-null differing values reject, but a value on one side only is accepted.
		/// </summary>
		public bool Proximate(ArtifactName other) {
			if (this == null && other == null) return true;
			if (this == null || other == null) return false;

			if (string.Compare(Name, other.Name, true) == 0) {
				if (BuildDate == other.BuildDate || BuildDate != null && other.BuildDate == null || BuildDate == null && other.BuildDate != null) {
					if (Changelist == other.Changelist || Changelist != null && other.Changelist == null || Changelist == null && other.Changelist != null) {
						return true;
					}
				}
			}

			return false;
		}

		public bool Equals(ArtifactName other) {
			if (this == null && other == null) return true;
			if (this == null || other == null) return false;

			if (string.Compare(Name, other.Name, true) == 0) {
				if (BuildDate == other.BuildDate) {
					if (Changelist == other.Changelist) {
						return true;
					}
				}
			}

			return false;
		}

		public int CompareTo(ArtifactName other) {
			// The weights 8, 4 and 2 make name outrank date, and date outrank changelist. A lower
			// name gives -8, which still outweighs +4 +2 to make -2.
			return 8 * Math.Sign(string.Compare(Name, other.Name, true)) + 4 * Math.Sign(BuildDate.CompareTo(other.BuildDate)) + 2 * Math.Sign(Changelist.CompareTo(other.Changelist));
		}
	}
}
