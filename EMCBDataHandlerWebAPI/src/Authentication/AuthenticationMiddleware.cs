/*
 * Lets a request through only when its Authorization header has type "EMCB" and credentials
 * "apiKey:signature". The signature must be the Base64 form of an HMAC-SHA256 over a canonical
 * string built from the method, content type, Date header, path and body. The HMAC key is the
 * secret the key provider returns for apiKey. A failing request gets 401 and the later middleware
 * never runs. The body is read from position 0 and left open, so it must be seekable, as the
 * MemoryStream that LogMiddleware installs is, and later stages can read it again.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Owin;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using Owin;

namespace EMCBDataHandler.Web.API.Authentication
{
    public class AuthenticationMiddleware : OwinMiddleware
    {
        // How far a request's Date may lie from the server's clock, so a captured request cannot
        // be sent again later.
        private static readonly TimeSpan MaximumClockSkew = TimeSpan.FromMinutes(15);

        public AuthenticationMiddleware(OwinMiddleware next, IEMCBAuthKeyProvider authKeyProvider) : base(next)
        {
            AuthKeyProvider = authKeyProvider;
        }

        private IEMCBAuthKeyProvider AuthKeyProvider { get; }

        public override async Task Invoke(IOwinContext context)
        {
            // Returning without calling Next leaves the response with only the 401 status line and
            // no body.
            if ( !await IsAuthorized(context.Request) )
            {
                context.Response.Protocol = "HTTP/1.1";
                context.Response.StatusCode = 401;
                context.Response.ReasonPhrase = "Unauthorized";
                return;
            }

            await Next.Invoke(context);
        }

        private async Task<bool> IsAuthorized(IOwinRequest request)
        {
            var auth = new AuthorizationHeader(request.Headers);
            if (!"EMCB".Equals(auth.Type, StringComparison.Ordinal))
            {
                return false;
            }
            // For "key1:c2ln" the apiKey is "key1" and the signature is "c2ln"; any parts after
            // the second are ignored, and a missing credentials token makes both null.
            var parts = auth.Credentials?.Split(':');
            var apiKey = parts?[0];
            var signature = parts?.Skip(1).FirstOrDefault();
            // The provider is asked before the null check, so it may be passed a null apiKey; a
            // null secret means the key is unknown.
            var secret = AuthKeyProvider.GetSecret(apiKey);
            if (apiKey == null || signature == null || secret == null)
            {
                return false;
            }

            var payload = await GetPayload(request);
            if (payload == null)
            {
                return false;
            }

            var payloadBytes = Encoding.UTF8.GetBytes(payload);
            byte[] computedHash;

            using (var hmac = new HMACSHA256(secret))
            {
                computedHash = hmac.ComputeHash(payloadBytes);
            }

            try
            {
                // The decoded signature must match the 32-byte hash byte for byte, including its
                // length.
                if (!Convert.FromBase64String(signature).SequenceEqual(computedHash))
                {
                    return false;
                }
            }
            catch (FormatException)
            {
                // A signature that is not Base64 matches nothing.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the signed string from five lines, method, content type, normalized date, path,
        /// then an empty line and the body, and returns null if any piece is missing or the date is
        /// rejected.
        /// </summary>
        private async Task<String> GetPayload(IOwinRequest request)
        {
            var method = request.Method;
            var contentType = request.ContentType;
            var dateString = request.Headers["Date"];
            var path = request.Path.HasValue ? request.Path.Value : null;
            var body = await GetRequestBody(request);

            if (method == null || contentType == null || dateString == null || path == null || body == null)
            {
                return null;
            }

            DateTime dateValue;
            // The general parse is tried first, and the compact "yyyyMMddTHHmmssK" form is only a
            // fallback.
            if (!DateTime.TryParse(dateString, out dateValue) && !DateTime.TryParseExact(dateString, "yyyyMMddTHHmmssK", null, System.Globalization.DateTimeStyles.None, out dateValue))
            {
                return null;
            }
            // Duration() makes the check symmetric, so a Date more than 15 minutes in the past or
            // in the future is refused.
            if ((DateTime.UtcNow - dateValue.ToUniversalTime()).Duration() > MaximumClockSkew)
            {
                return null;
            }
            // The client's date format may differ from this one, so the date is signed in a fixed
            // UTC form where K emits "Z", giving yyyyMMddTHHmmssZ.
            dateString = dateValue.ToUniversalTime().ToString("yyyyMMddTHHmmssK");

            return method + "\n" + contentType + "\n" + dateString + "\n" + path + "\n\n" + body;
        }

        private async Task<String> GetRequestBody(IOwinRequest request)
        {
            var stream = request.Body;
            if (stream == null)
            {
                return null;
            }

            // leaveOpen keeps the request stream usable for later middleware, and the seek undoes
            // any earlier read that left the position at the end.
            using (var reader = new StreamReader(stream, Encoding.UTF8, false, 4096, leaveOpen: true))
            {
                stream.Seek(0, SeekOrigin.Begin);
                return await reader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// Splits the first Authorization value on single spaces, so "EMCB key1:c2ln" gives Type
        /// "EMCB" and Credentials "key1:c2ln"; with two spaces the credentials token is empty.
        /// </summary>
        private class AuthorizationHeader
        {
            private const string HeaderKey = "Authorization";

            public AuthorizationHeader(IHeaderDictionary headers)
            {
                var headerValues = headers.GetValues(HeaderKey) ?? Enumerable.Empty<string>();
                // With no header, DefaultIfEmpty yields one empty token, so Type is "" and fails
                // the "EMCB" check instead of First throwing.
                HeaderValues = headerValues.DefaultIfEmpty("").First().Split(' ');
            }

            public IList<string> HeaderValues { get; }

            public string Type => HeaderValues?.FirstOrDefault();
            public string Credentials => HeaderValues?.Skip(1).FirstOrDefault();
        }
    }

    public static class AuthenticationMiddlewareExtensions
    {
        public static void UseEMCBAuth(this IAppBuilder app, IEMCBAuthKeyProvider authKeyProvider)
        {
            // The position of this call in the pipeline decides which middleware run only after
            // authentication.
            app.Use<AuthenticationMiddleware>(authKeyProvider);
        }
    }
}
