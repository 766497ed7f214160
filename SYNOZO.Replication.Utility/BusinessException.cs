/*
 * Exception raised for business-rule failures. Each constructor takes a message, optionally a
 * ReturnCode and an inner exception; the message-only constructor passes ReturnCode.UNDEFINED.
 */
using System;
namespace SYNOZO.Replication.Utility
{
    /// <summary>
    /// 业务异常
    /// </summary>
    public class BusinessException : Exception
    {
        public BusinessException(string message)
            : this(ReturnCode.UNDEFINED, message)
        {
        }
        public BusinessException(ReturnCode code, string message)
            : base(message)
        {
        }
        public BusinessException(ReturnCode code, string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
