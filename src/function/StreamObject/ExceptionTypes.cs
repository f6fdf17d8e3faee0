/*
 * Lists the error categories that a Streaming implementation's ErrorHandler can report for a
 * failed database call.
 */
namespace Dot.StreamObject
{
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
