// Stand-in for Huawei's OAuth token server and Push Kit server, for runs and tests on this machine.
// It delivers nothing and stores nothing but the tokens it issued; each answer is computed from the
// request it was sent.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

HmsPushServer.Create(args).Run();

/// <summary>
/// 华为推送服务替身
/// </summary>
public static class HmsPushServer
{
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        var app = builder.Build();
        var clientId = app.Configuration["HmsPush:ClientId"];
        var clientSecret = app.Configuration["HmsPush:ClientSecret"];
        var issued = new ConcurrentDictionary<string, bool>();

        app.MapPost("/oauth2/v3/token", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form["grant_type"] != "client_credentials" || form["client_id"] != clientId || form["client_secret"] != clientSecret)
            {
                return Results.Json(new { error = 1101, error_description = "invalid client" }, statusCode: 401);
            }

            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            // Issued tokens stay valid for the life of the process even though the answer says
            // expires_in 3600; Huawei's token server stops accepting a token once that lifetime
            // has passed.
            issued[token] = true;
            return Results.Json(new { access_token = token, expires_in = 3600, token_type = "Bearer" });
        });

        IResult Send(HttpRequest request, JsonElement body, string? topic)
        {
            var authorization = request.Headers.Authorization.ToString();
            if (!authorization.StartsWith("Bearer ") || !issued.ContainsKey(authorization["Bearer ".Length..]))
            {
                return Results.Json(new { code = "80200001", msg = "OAuth authentication error" }, statusCode: 401);
            }

            var requestId = Guid.NewGuid().ToString("N");
            var target = body.ValueKind == JsonValueKind.Object && body.TryGetProperty("target", out var t) && t.ValueKind == JsonValueKind.Object ? t : default;
            var destination = topic != null ? $"topic {topic}" : null;
            if (destination == null && target.ValueKind == JsonValueKind.Object)
            {
                if (target.TryGetProperty("token", out var tokens) && tokens.ValueKind == JsonValueKind.Array && tokens.GetArrayLength() > 0)
                {
                    var list = tokens.EnumerateArray().Select(token => token.ValueKind == JsonValueKind.String ? token.GetString()! : string.Empty).ToList();
                    var illegal = list.Where(string.IsNullOrWhiteSpace).ToList();
                    if (illegal.Count > 0)
                    {
                        var detail = JsonSerializer.Serialize(new { success = list.Count - illegal.Count, failure = illegal.Count, illegal_tokens = illegal });
                        return Results.Json(new { code = "80100000", msg = detail, requestId });
                    }

                    destination = $"tokens {string.Join(", ", list)}";
                }
                else if (target.TryGetProperty("condition", out var condition) && !string.IsNullOrWhiteSpace(condition.ToString()))
                {
                    destination = $"condition {condition}";
                }
            }

            if (destination == null)
            {
                return Results.Json(new { code = "80100003", msg = "Illegal payload, target is missing" }, statusCode: 400);
            }

            var title = body.TryGetProperty("message", out var message) && message.TryGetProperty("notification", out var notification)
                && notification.TryGetProperty("title", out var value) ? value.ToString() : "(no title)";
            Console.WriteLine($"HMS stand-in accepted: {destination}; title: {title}");
            return Results.Json(new { code = "80000000", msg = "Success", requestId });
        }

        app.MapPost("/v1/{projectId}/messages:send", (HttpRequest request, [FromBody] JsonElement body) => Send(request, body, null));
        app.MapPost("/v1/{projectId}/topics/{topicName}/messages:send",
            (HttpRequest request, string topicName, [FromBody] JsonElement body) => Send(request, body, topicName));
        return app;
    }
}
