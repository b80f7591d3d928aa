/*
 * Lists the button sets that MessageDialog.Show accepts; YesNo is the only member.
 */
namespace USB_TOKEN_SIGNER_NET_CORE.Customs
{
    public enum EnumMessageButton
    {
        YesNo
    }
}
