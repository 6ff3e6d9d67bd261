/*
 * Handles the credential page's form posts: each handler checks its required fields, then passes
 * the change to the injected CredentialManager and redirects back to this page. A required field
 * that is null or empty returns 422 before the manager is called. The authorize handler reads the
 * Azure tenant and client IDs from the Configurator and sends the browser to an OpenID Connect
 * authorize URL instead of storing anything.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using EMCBDataHandler.Admin;
using EMCBDataHandler.Util;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace EMCBDataHandler.Pages
{
    public class CredentialsModel : PageModel
    {
        public CredentialManager CredentialManager { get; }
        public Configurator Configurator { get; }

        /// <summary>
        /// Both dependencies are stored as passed, with no null checks, and are read-only
        /// afterwards.
        /// </summary>
        public CredentialsModel(CredentialManager credentialManager, Configurator configurator)
        {
            CredentialManager = credentialManager;
            Configurator = configurator;
        }

        /// <summary>
        /// Each field is required; an empty one returns 422 before anything is stored.
        /// </summary>
        public async Task<IActionResult> OnPostAddCredential(string description, string dataSet, string username, string password)
        {
            if (string.IsNullOrEmpty(description))
                return new UnprocessableEntityResult();

            if (string.IsNullOrEmpty(dataSet))
                return new UnprocessableEntityResult();

            if (string.IsNullOrEmpty(username))
                return new UnprocessableEntityResult();

            if (string.IsNullOrEmpty(password))
                return new UnprocessableEntityResult();

            await CredentialManager.AddAsync(description, dataSet, username, password);
            // RedirectToPage with no page name targets this page, so a browser refresh after a
            // successful post reloads the page rather than resubmitting the form.
            return RedirectToPage();
        }

        /// <summary>
        /// Unlike adding a credential, the password is optional here, and an empty or all-asterisk
        /// value leaves the stored password unchanged.
        /// </summary>
        public async Task<IActionResult> OnPostUpdateCredential(string key, string description, string dataSet, string username, string password)
        {
            if (string.IsNullOrEmpty(key))
                return new UnprocessableEntityResult();

            if (string.IsNullOrEmpty(description))
                return new UnprocessableEntityResult();

            if (string.IsNullOrEmpty(dataSet))
                return new UnprocessableEntityResult();

            if (string.IsNullOrEmpty(username))
                return new UnprocessableEntityResult();

            // If we get a password, we must make sure it is not just asterisks. Asterisks mean "no change".
            if (!string.IsNullOrEmpty(password) && !password.All(c => c == '*'))
                await CredentialManager.UpdateAsync(key, description, dataSet, username, password);
            else
                await CredentialManager.UpdateAsync(key, description, dataSet, username);

            return RedirectToPage();
        }

        /// <summary>
        /// Only the key is checked; nothing here confirms that it names a stored credential before
        /// RemoveAsync is called.
        /// </summary>
        public async Task<IActionResult> OnPostDeleteCredential(string key)
        {
            if (string.IsNullOrEmpty(key))
                return new UnprocessableEntityResult();

            await CredentialManager.RemoveAsync(key);
            return RedirectToPage();
        }

        /// <summary>
        /// The username becomes the login_hint in the authorize URL, so both fields must be present
        /// before any configuration is read.
        /// </summary>
        public async Task<IActionResult> OnPostAuthorizeCredential(string key, string username)
        {
            if (string.IsNullOrEmpty(key))
                return new UnprocessableEntityResult();

            if (string.IsNullOrEmpty(username))
                return new UnprocessableEntityResult();

            // The two IDs are read one after the other on every request, so configuration changes
            // apply to the next authorization.
            var tenantID = await Configurator.GetAzureTenantIDAsync();
            var clientID = await Configurator.GetAzureClientIDAsync();
            // The nonce is a new GUID on every request. login_hint is URL encoded, so the user name
            // stays one query parameter.
            var url = $"https://login.microsoft.com/{tenantID}/oauth2/v2.0/authorize" +
                $"?client_id={clientID}" +
                $"&response_type=id_token" +
                $"&redirect_uri=http://localhost:3000/auth/openid/return" +
                $"&response_mode=form_post" +
                $"&scope=openid%20profile%20email" +
                $"&nonce={Guid.NewGuid()}" +
                $"&login_hint={Uri.EscapeDataString(username)}";

            // The result comes back as a form POST to the redirect_uri, matching
            // response_mode=form_post.
            return Redirect(url);
        }

        /// <summary>
        /// Encodes the UTF-8 bytes of the text as Base64, for example "ab" gives bytes 0x61 0x62
        /// and then "YWI="; a null text throws from GetBytes.
        /// </summary>
        public string Base64Encode(string text)
        {
            var textBytes = System.Text.Encoding.UTF8.GetBytes(text);
            return System.Convert.ToBase64String(textBytes);
        }
    }
}
