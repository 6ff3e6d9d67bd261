// Stand-in, for runs and tests on this machine, for two outside services the program calls:
// - the Azure AD token endpoint (a sign-in service; plain stand-in): POST <any prefix>/oauth2/v2.0/token
//   with a password grant answers {"id_token": "<header>.<payload>.<signature>"}, the payload naming the
//   user with an "exp" ahead by the data file's token lifetime, when the client and the user's password
//   match the data file; anything else gets a 400 with a JSON error;
// - the EM Platform devices API: GET <any prefix>/platform/v4/devices with "Authorization: Bearer <id_token>"
//   and "Ocp-Apim-Subscription-Key" equal to the data file's key answers that user's devices, else 401.
// Client, users, passwords, devices and the subscription key come from a JSON file (sample-data.json
// beside this file), read anew on every request. Tokens are signed with a key made at each start.
//
// Usage: EMPlatform <port> <data file>
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace EMPlatformStandIn
{
    public static class EMPlatformServer
    {
        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: EMPlatform <port> <data file>");
                return;
            }

            WebApplication app = Create(int.Parse(args[0]), args[1]);
            app.Run();
        }

        public static WebApplication Create(int port, string dataFile)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            WebApplication app = builder.Build();
            byte[] signingKey = RandomNumberGenerator.GetBytes(32);

            JsonNode ReadData() => JsonNode.Parse(File.ReadAllText(dataFile));

            app.MapPost("{**prefix}", async (HttpContext context, string prefix) =>
            {
                if (!prefix.EndsWith("oauth2/v2.0/token", StringComparison.Ordinal) || !context.Request.HasFormContentType)
                    return Results.NotFound();

                IFormCollection form = await context.Request.ReadFormAsync();
                JsonNode data = ReadData();
                JsonNode user = data["users"].AsArray().FirstOrDefault(node => (string)node["username"] == form["username"]);

                if (form["grant_type"] != "password" || form["client_id"] != (string)data["clientId"] || form["client_secret"] != (string)data["clientSecret"])
                    return Results.BadRequest(new { error = "invalid_client", error_description = "Unknown client or grant type." });

                if (user is null || (string)user["password"] != form["password"])
                    return Results.BadRequest(new { error = "invalid_grant", error_description = "The user name or password is incorrect." });

                long expires = DateTimeOffset.UtcNow.AddMinutes((double?)data["tokenLifetimeMinutes"] ?? 60).ToUnixTimeSeconds();
                string header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
                string payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { preferred_username = (string)user["username"], exp = expires, jti = Guid.NewGuid() }));
                return Results.Json(new { id_token = $"{header}.{payload}.{Sign(signingKey, header, payload)}" });
            });

            app.MapGet("{**prefix}", (HttpContext context, string prefix) =>
            {
                if (!prefix.EndsWith("platform/v4/devices", StringComparison.Ordinal))
                    return Results.NotFound();

                JsonNode data = ReadData();
                string[] token = context.Request.Headers.Authorization.ToString().Split(' ').Last().Split('.');

                if (context.Request.Headers["Ocp-Apim-Subscription-Key"] != (string)data["subscriptionKey"] || token.Length != 3 || token[2] != Sign(signingKey, token[0], token[1]))
                    return Results.Json(new { statusCode = 401, message = "Access denied." }, statusCode: 401);

                JsonNode claims = JsonNode.Parse(Convert.FromBase64String(token[1].Replace('-', '+').Replace('_', '/').PadRight((token[1].Length + 3) / 4 * 4, '=')));

                if ((long)claims["exp"] < DateTimeOffset.UtcNow.ToUnixTimeSeconds())
                    return Results.Json(new { statusCode = 401, message = "Token expired." }, statusCode: 401);

                JsonNode user = data["users"].AsArray().FirstOrDefault(node => (string)node["username"] == (string)claims["preferred_username"]);
                return Results.Content((user?["devices"] ?? new JsonArray()).ToJsonString(), "application/json");
            });

            return app;
        }

        private static string Sign(byte[] key, string header, string payload) =>
            Base64Url(HMACSHA256.HashData(key, Encoding.ASCII.GetBytes(header + "." + payload)));

        private static string Base64Url(byte[] data) =>
            Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
