namespace Dot.StreamObject
{
    /// <summary>
    /// 标准错误类型.
    /// </summary>
    public enum ExceptionTypes
    {
        Unknown,
        FaultWhirling,
        NotNull,
        InvalidSetValue,
        ForeignKey,
        KeyDuplicate,
        MoreThanLength,
        StrongType,
        DatabaseException,
        DatabaseDidNotExist
    }
}
