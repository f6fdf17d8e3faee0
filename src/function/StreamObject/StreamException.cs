using System;

namespace Dot.StreamObject
{
    /// <summary>
    /// 数据流操作的异常,带标准错误类型.
    /// </summary>
    public class StreamException : Exception
    {
        public StreamException(string message, ExceptionTypes type) : base(message)
        {
            this.ExceptionType = type;
        }

        public ExceptionTypes ExceptionType { get; }
    }
}
