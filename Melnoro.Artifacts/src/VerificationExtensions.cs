/*
 * Converts tokens to lowercase hex for display and string comparison. Supplies the null and type
 * checks shared by token comparisons, and verifies a token against a file on disk through a
 * read-only stream.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace Melnoro.Artifacts
{
	public static class VerificationExtensions
	{
		/// <returns> The stringification of the result of <see cref="IVerificationToken.ToBinary"/>. </returns>
		public static string ToPrintable(this IVerificationToken token)
		{
			var array = token.ToBinary();
			// Each byte becomes two lowercase hex digits, so bytes 0x0A and 0xFF give "0aff".
			return string.Concat(array.Select(b => b.ToString("x2")));
		}

		/// <returns> Whether the stringification of the <paramref name="hexString"/> is equivalent to this token. </returns>
		public static bool EqualTo(this IVerificationToken token, string hexString)
		{
			// The comparison ignores case, so uppercase hex input matches the lowercase printable
			// form.
			return string.Equals(token.ToPrintable(), hexString, StringComparison.InvariantCultureIgnoreCase);
		}

		/// <remarks> Used in implementation helpers for <see cref="IVerificationToken"/>. </remarks>
		internal static int CommonCompareTo<T>(this T token, IVerificationToken other) where T : class, IVerificationToken
		{
			var tokenIsNull = (token == null);
			var otherIsNull = (other == null);
			if (tokenIsNull && otherIsNull)
				return 0;
			// With one side null, comparing the bools puts a null token after a non-null one:
			// true.CompareTo(false) is 1.
			if (tokenIsNull != otherIsNull)
				return tokenIsNull.CompareTo(otherIsNull);

			var asOurs = other as T;
			// Tokens of different types are ordered by type name. Same-type tokens return 0 here,
			// since their contents are not compared.
			if (asOurs == null)
				return typeof(T).Name.CompareTo(other.GetType().Name);

			return 0;
		}

		/// <remarks> Used in implementation helpers for <see cref="IVerificationToken"/>. </remarks>
		internal static bool CommonEqualTo<T>(this T token, IVerificationToken other) where T : class, IVerificationToken
		{
			var tokenIsNull = (token == null);
			var otherIsNull = (other == null);
			if (tokenIsNull && otherIsNull)
				return true;
			if (tokenIsNull != otherIsNull)
				return false;

			var asOurs = other as T;
			// A token of another type is never equal. Same-type tokens return true without their
			// contents being compared.
			if (asOurs == null)
				return false;

			return true;
		}

		public static bool Verify(this IVerificationToken token, string filePath, out IVerificationToken computed, CancellationToken? cancellationToken = null)
		{
			// The stream is disposed after the instance Verify returns, which is what sets
			// computed.
			using (var stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
				return token.Verify(stream, out computed, cancellationToken);
		}

		public static bool Verify(this IVerificationToken token, FileInfo file, out IVerificationToken computed, CancellationToken? cancellationToken = null)
		{
			// Delegates through the file's full path.
			return Verify(token, file.FullName, out computed, cancellationToken);
		}
	}
}
