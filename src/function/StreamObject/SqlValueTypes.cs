namespace Dot.StreamObject
{
    /// <summary>
    /// SQL 值的书写类型.
    /// </summary>
    public enum SqlValueTypes
    {
        Boolean,
        Char
    }
}
