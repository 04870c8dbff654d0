using System;

namespace InterfaceTest.Extensions
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The exception's message followed by those of its inner exceptions, which often carry
        /// the reason (e.g. why an HTTP request could not connect).
        /// </summary>
        public static string FullMessage(this Exception ex)
        {
            string message = ex.Message;
            for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                message += "  " + inner.Message;

            return message;
        }
    }
}
