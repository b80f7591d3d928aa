using System.Net;
using USB_TOKEN_SIGNER_NET_CORE.Models;
using USB_TOKEN_SIGNER_NET_CORE.Services;

namespace USB_TOKEN_SIGNER_NET_CORE.Controllers
{
    public static class TasksController
    {
        public static HttpResponseMessage Sign(Request request)
        {
            var result = SignService.Sign(request);
            return new HttpResponseMessage(result.Errors.Count == 0 ? HttpStatusCode.OK : HttpStatusCode.BadRequest, result);
        }

        public static HttpResponseMessage GetCertificates()
        {
            return new HttpResponseMessage(HttpStatusCode.OK, SignService.GetCertificates());
        }

        public static HttpResponseMessage GetCertificate(Request request)
        {
            var result = SignService.GetCertificate(request.SerialNumber);
            return new HttpResponseMessage(result.Errors.Count == 0 ? HttpStatusCode.OK : HttpStatusCode.BadRequest, result);
        }
    }
}
