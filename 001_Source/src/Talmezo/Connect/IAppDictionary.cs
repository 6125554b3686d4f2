/*
 * COM collection of ConnectApp entries. DispId 0 makes Item the default member, and DispId -4
 * exposes GetEnumerator for enumeration.
 */
using System.Runtime.InteropServices;

namespace Talmezo.Connect
{
    [Guid("283594DC-678E-41AB-8F46-6D37129E9659")]
    public interface IAppDictionary
    {
        [DispId(0)]
        ConnectApp Item(int index);

        [DispId(101)]
        int Length { get; }

        [DispId(-4)]
        System.Collections.IEnumerator GetEnumerator();
    }
}
