using System;
using Talmezo.Persistence;

namespace Talmezo.Tools
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Replaces every occurrence of oldValue, compared without case, with newValue.
        /// </summary>
        public static string ReplaceIgnoreCase(this string source, string oldValue, string newValue)
        {
            return GenericMethods.ReplaceAll(source, oldValue, newValue ?? "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns true if value occurs in source, compared without case.
        /// </summary>
        public static bool ContainsIgnoreCase(this string source, string value)
        {
            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
