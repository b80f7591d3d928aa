/*
 * Update settings deserialized from appsettings.json: the version URL, the installer URL and the
 * temp file name.
 */
using System.Text.Json;

namespace USB_TOKEN_SIGNER_NET_CORE.Models
{
    public class UpdateConfig
    {
        public string VersionUrl { get; set; }

        public string FileName { get; set; }
        public string InstallerUrl { get; set; }
    }
}
