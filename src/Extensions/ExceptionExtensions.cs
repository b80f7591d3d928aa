/*
 * Walks an exception's InnerException chain and yields each message, starting with the outermost
 * one and stopping at the first null, so a null argument yields nothing.
 */
using System;
using System.Collections.Generic;

namespace USB_TOKEN_SIGNER_NET_CORE.Extensions
{
    public static class ExceptionExtensions
    {
        public static IEnumerable<string> GetAllExceptionMessages(this Exception exception)
        {
            for (var ex = exception; ex != null; ex = ex.InnerException)
                yield return ex.Message;
        }
    }
}
