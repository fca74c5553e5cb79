using System.Globalization;

namespace StringDecoder
{
    /// <summary>
    /// SysmonLogCollector's strings stay hidden: Get returns the key's decimal text and nothing
    /// else.
    /// </summary>
    public static class StringTable
    {
        public static string Get(int key)
        {
            return key.ToString(CultureInfo.InvariantCulture);
        }
    }
}
