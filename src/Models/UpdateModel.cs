/*
 * Update check result: whether a newer version exists, plus the text for the menu.
 */
namespace USB_TOKEN_SIGNER_NET_CORE.Models
{
    public class UpdateModel
    {
        public string Text { get; set; }
        public bool UpdateAvailable { get; set; }
    }
}
