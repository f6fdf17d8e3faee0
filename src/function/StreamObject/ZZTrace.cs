/*
 * Writes a SQL message to System.Diagnostics.Trace, with the file name as its category.
 */
using System.Diagnostics;

namespace Dot.StreamObject
{
    public static class ZZTrace
    {
        public static void Sql(string fileName, string message)
        {
            Trace.WriteLine(message, fileName);
        }
    }
}
