/*
 * Lists the value categories that Streaming.SqlValueType gives for a DbType.
 */
namespace Dot.StreamObject
{
    public enum SqlValueTypes
    {
        Boolean,
        Char
    }
}
