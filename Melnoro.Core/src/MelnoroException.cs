namespace Melnoro.Core
{
    using System;

    /// <summary>
    /// The base of the patcher's own exceptions.
    /// </summary>
    public class MelnoroException : Exception
    {
        public MelnoroException(string message) : base(message)
        {
        }
    }
}
