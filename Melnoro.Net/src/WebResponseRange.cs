/*
 * Holds a response's first and last byte positions and the full size of the source, all fixed when
 * it is constructed.
 */
using Newtonsoft.Json;

namespace Melnoro.Net
{
    public class WebResponseRange
    {
        public readonly long StartByte;
        public readonly long EndByte;
        public readonly long SourceTotalSize;

        public WebResponseRange(long startByte, long endByte, long sourceTotalSize)
        {
            StartByte = startByte;
            EndByte = endByte;
            SourceTotalSize = sourceTotalSize;
        }
    }
}
