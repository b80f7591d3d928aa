/*
 * Pairs an HTTP status with a body that is serialized to JSON at construction; a null message
 * gives an empty body.
 */
using System.Net;
using System.Text.Json;

namespace USB_TOKEN_SIGNER_NET_CORE.Models
{
    public class HttpResponseMessage
    {
        public HttpResponseMessage(HttpStatusCode statusCode, object message)
        {
            StatusCode = statusCode;
            Message = message != null ? JsonSerializer.Serialize(message) : string.Empty;
        }
        public HttpStatusCode StatusCode { get; set; }
        public string Message { get; set; }
    }
}
