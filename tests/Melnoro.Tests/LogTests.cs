/*
 * Checks that the file log writes each line through the annotation chain, and that enum parsing
 * accepts only member names or their AsString texts. The file log is process-wide, so other tests
 * may add lines to the same file, and the checks look for matching lines rather than exact
 * content.
 */
namespace Melnoro.Tests
{
    using System.IO;
    using System.Text.RegularExpressions;
    using System.Threading;
    using Melnoro.Core;
    using Xunit;

    public class LogTests
    {
        /// <summary>
        /// Only Match has display text; Missing falls back to its name.
        /// </summary>
        private enum Tagged
        {
            [AsString("Up to Date")]
            Match,
            Missing
        }

        [Fact]
        public void FileLogGetsAnnotatedLines()
        {
            // As PatcherUpdate's App starts its log: the thread annotator, then the date and time.
            var threadLink = new AnnotateLink((logTag, messageFormat, message) => $"T{Thread.CurrentThread.ManagedThreadId:D3}: {message}");
            var dateTimeLink = new AnnotateLink(Log.DateTimeAnnotate);
            string path = Path.Combine(TestFolder.Create(), "logs", "self-update.log");
            // The logs folder doesn't exist yet when the file log is created.
            FileLog.Create(path);

            Log.WriteLine("copied {0} files", 3);
            // The braces aren't a format item, so the text must come out unchanged.
            Log.WriteLine(Severity.Info, "page says {not a format}");

            // Tests running beside this one may write lines of their own in between.
            string[] lines = ReadShared(path);
            Assert.Contains(lines, line => Regex.IsMatch(line, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} T\d{3}: copied 3 files$"));
            // Matches on the ending because the date and time prefix changes from run to run.
            Assert.Contains(lines, line => line.EndsWith("T" + Thread.CurrentThread.ManagedThreadId.ToString("D3") + ": page says {not a format}"));
        }

        [Fact]
        public void ParseAcceptsNamesAndTextsOnly()
        {
            Assert.Equal(Severity.Warn, EnumHelper.Parse<Severity>("Warning"));
            Assert.Equal(Severity.Error, "error".Parse<Severity>());
            Assert.Equal(Tagged.Match, "Up to Date".Parse<Tagged>());
            // Unknown text gives null instead of throwing.
            Assert.Null("junk".Parse<Tagged>());
            // Numeric strings are rejected, unlike Enum.Parse, which accepts the underlying value.
            Assert.Null("1".Parse<Tagged>());
            Assert.Equal("Up to Date", Tagged.Match.AsString());
            Assert.Equal("Missing", Tagged.Missing.AsString());
        }

        private static string[] ReadShared(string path)
        {
            // FileShare.ReadWrite lets this open the file while the log still holds it open for
            // writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
            {
                // TrimEnd drops the final newline so splitting on '\n' leaves no empty last line.
                return reader.ReadToEnd().TrimEnd().Split('\n');
            }
        }
    }
}
