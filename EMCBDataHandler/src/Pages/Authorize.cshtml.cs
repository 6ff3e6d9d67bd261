/*
 * Handles a POST to this page: with no error value it redirects to Credentials, otherwise it
 * renders this page with status 400.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace EMCBDataHandler.Pages
{
    [IgnoreAntiforgeryToken]
    public class AuthorizeModel : PageModel
    {
        public IActionResult OnPost(string error)
        {
            if (error == null)
                return RedirectToPage("Credentials");

            var result = Page();
            result.StatusCode = 400;
            return result;
        }
    }
}
