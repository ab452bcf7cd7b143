using System;

namespace MqUtilsNET
{
    /// <summary>
    /// MqException: the exception the product's libraries throw; Wrap keeps the original as the inner exception.
    /// </summary>
    public class MqException : Exception
    {
        public MqException(string message) : base(message) { }

        public MqException(string message, Exception innerException) : base(message, innerException) { }

        public static MqException Wrap(Exception ex)
        {
            return ex as MqException ?? new MqException(ex.Message, ex);
        }
    }
}
