namespace Melnoro.Core
{
    /// <summary>
    /// Changes a log line before it is written.
    /// </summary>
    /// <param name="logTag">The severity or tag of the message, as text.</param>
    /// <param name="messageFormat">The format the caller gave.</param>
    /// <param name="message">The line as the previous links left it.</param>
    public delegate string LogAnnotator(string logTag, string messageFormat, string message);

    /// <summary>
    /// A link of Log's annotation chain: creating one installs its annotator after those created
    /// before it, for the rest of the process.
    /// </summary>
    public sealed class AnnotateLink
    {
        public AnnotateLink(LogAnnotator annotator)
        {
            Annotator = annotator;
            Log.AddLink(this);
        }

        internal LogAnnotator Annotator { get; }
    }
}
