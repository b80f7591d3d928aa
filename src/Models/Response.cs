/*
 * Pairs a payload with error messages; Errors starts as an empty list, not null.
 */
using System.Collections.Generic;

namespace USB_TOKEN_SIGNER_NET_CORE.Models
{
    public class Response<T>
    {
        public T Data { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
    }
}
