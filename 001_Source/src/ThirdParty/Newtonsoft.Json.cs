/*
 * Declares internal option enums with explicit numeric values, plus a generic interface for
 * renting and returning arrays of any element type; nothing here holds state or logic.
 */
using System;

namespace Newtonsoft.Json
{
    internal enum ConstructorHandling
    {
        Default = 0,
        AllowNonPublicDefaultConstructor = 1,
    }

    internal enum DateFormatHandling
    {
        IsoDateFormat = 0,
        MicrosoftDateFormat = 1,
    }

    internal enum DateParseHandling
    {
        None = 0,
        DateTime = 1,
        DateTimeOffset = 2,
    }

    internal enum DateTimeZoneHandling
    {
        Local = 0,
        Utc = 1,
        Unspecified = 2,
        RoundtripKind = 3,
    }

    /// <summary>
    /// Flags lets these values combine bitwise, so IgnoreAndPopulate (3) equals Ignore (1) |
    /// Populate (2), and a test for the Ignore bit is true for both 1 and 3.
    /// </summary>
    [Flags]
    internal enum DefaultValueHandling
    {
        Include = 0,
        Ignore = 1,
        Populate = 2,
        IgnoreAndPopulate = 3,
    }

    internal enum FloatFormatHandling
    {
        String = 0,
        Symbol = 1,
        DefaultValue = 2,
    }

    internal enum FloatParseHandling
    {
        Double = 0,
        Decimal = 1,
    }

    internal enum Formatting
    {
        None = 0,
        Indented = 1,
    }

    internal interface IArrayPool<T>
    {
        T[] Rent(int minimumLength);

        void Return(T[] array);
    }
}
