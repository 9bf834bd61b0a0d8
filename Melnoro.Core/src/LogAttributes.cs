namespace Melnoro.Core
{
    using System;

    /// <summary>
    /// The console color in which Log writes a message tagged with this enum member.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class LogColorAttribute : Attribute
    {
        public LogColorAttribute(ConsoleColor color)
        {
            Color = color;
        }

        public ConsoleColor Color { get; }
    }

    /// <summary>
    /// The text form of an enum member, given by EnumHelper.AsString and accepted by
    /// EnumHelper.Parse.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class AsStringAttribute : Attribute
    {
        public AsStringAttribute(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}
