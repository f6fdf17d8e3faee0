using System.Diagnostics;

namespace Dot.StreamObject
{
    /// <summary>
    /// 跟踪输出.
    /// </summary>
    public static class ZZTrace
    {
        public static void Sql(string fileName, string message)
        {
            Trace.WriteLine(message, fileName);
        }
    }
}
