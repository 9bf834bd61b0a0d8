namespace Melnoro.Core
{
    using System;
    using System.Reflection;

    public static class EnumHelper
    {
        /// <summary>
        /// The member of T whose name or AsString text is the value, ignoring case; null when none
        /// is. Numbers are not accepted.
        /// </summary>
        public static T? Parse<T>(this string value) where T : struct, Enum
        {
            if (value == null)
            {
                return null;
            }

            foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                AsStringAttribute text = field.GetCustomAttribute<AsStringAttribute>();
                if (string.Equals(field.Name, value, StringComparison.OrdinalIgnoreCase)
                    || (text != null && string.Equals(text.Text, value, StringComparison.OrdinalIgnoreCase)))
                {
                    return (T)field.GetValue(null);
                }
            }

            return null;
        }

        /// <summary>
        /// The member's AsString text, or its name when it has none.
        /// </summary>
        public static string AsString(this Enum value)
        {
            string name = value.ToString();
            FieldInfo field = value.GetType().GetField(name, BindingFlags.Public | BindingFlags.Static);
            AsStringAttribute text = field?.GetCustomAttribute<AsStringAttribute>();
            return text != null ? text.Text : name;
        }

        internal static ConsoleColor? GetLogColor(Enum value)
        {
            FieldInfo field = value.GetType().GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
            return field?.GetCustomAttribute<LogColorAttribute>()?.Color;
        }
    }
}
