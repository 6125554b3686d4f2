/*
 * COM flags for where an app shows, so Always and Lesson can combine as 3.
 */
using System.Runtime.InteropServices;

namespace Talmezo.Connect
{
    [Guid("F08F4854-8377-4B58-98D5-D2AE29AB1B10")]
    [System.Flags]
    public enum ShowTypes
    {
        Unknown = 0,
        Always = 1,
        Lesson = 2
    }
}
