/*
 * Routes each task to a SignService call and wraps the answer in an HttpResponseMessage. A
 * Response with no errors becomes 200 OK and one with any error becomes 400 Bad Request. The
 * certificate list is always returned as 200.
 */
using System.Net;
using USB_TOKEN_SIGNER_NET_CORE.Models;
using USB_TOKEN_SIGNER_NET_CORE.Services;

namespace USB_TOKEN_SIGNER_NET_CORE.Controllers
{
    public static class TasksController
    {
        public static HttpResponseMessage Sign(Request request)
        {
            return Answer(SignService.Sign(request));
        }

        public static HttpResponseMessage GetCertificates()
        {
            return new HttpResponseMessage(HttpStatusCode.OK, SignService.GetCertificates());
        }

        public static HttpResponseMessage GetCertificate(Request request)
        {
            return Answer(SignService.GetCertificate(request.SerialNumber));
        }

        /// <summary>
        /// The status depends only on Errors being empty, and Data is sent in both cases, so a
        /// partial result reaches the caller together with its errors.
        /// </summary>
        private static HttpResponseMessage Answer<T>(Response<T> result)
        {
            return new HttpResponseMessage(result.Errors.Count == 0 ? HttpStatusCode.OK : HttpStatusCode.BadRequest, result);
        }
    }
}
