using System.Diagnostics;

namespace Dot.StreamObject
{
    /// <summary>
    /// 跟踪输出.
    /// </summary>
    public static class ZZTrace
    {
        /// <summary>
        /// 输出 SQL 跟踪信息.
        /// </summary>
        /// <param name="fileName">来源文件名</param>
        /// <param name="message">跟踪信息</param>
        public static void Sql(string fileName, string message)
        {
            Trace.WriteLine(message, fileName);
        }
    }
}
