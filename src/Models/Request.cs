/*
 * Request body: a list of Base64 hashes plus the certificate serial number.
 */
using System.Collections.Generic;

namespace USB_TOKEN_SIGNER_NET_CORE.Models
{
    public class Request
    {
        public List<string> HashData { get; set; }
        public string SerialNumber { get; set; }
    }
}
