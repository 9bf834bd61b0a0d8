namespace Melnoro.Core
{
    public static class Numbers
    {
        /// <summary>
        /// Rounds value up to a multiple of alignment: 10 aligned to 4 gives 12, 12 stays 12.
        /// </summary>
        public static long Align(long value, int alignment)
        {
            return (value + alignment - 1) / alignment * alignment;
        }
    }
}
