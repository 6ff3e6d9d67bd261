/*
 * Supplies the HMAC key bytes for an API key; null marks an unknown key.
 */
namespace EMCBDataHandler.Web.API.Authentication
{
    public interface IEMCBAuthKeyProvider
    {
        byte[] GetSecret(string apiKey);
    }
}
