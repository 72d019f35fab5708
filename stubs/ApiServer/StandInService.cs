/*
 * Stand-in for the remote publishing service: builds the web application and maps the
 * endpoints the program calls under /api/. Request bodies are read with their keys matched
 * without regard to case; replies are JSON with camelCase keys, and a refused request is HTTP
 * 200 with success false and an error, as the program expects.
 */
using System.Text.Json;

namespace ApiServer;

public static class StandInService
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory
        });

        builder.Services.AddSingleton<StandInStore>();
        builder.Services.AddSingleton<PublishingStore>();

        var app = builder.Build();
        var api = app.MapGroup("/api");

        api.MapPost("/register.php", async (HttpRequest request, StandInStore store) =>
        {
            var body = await ReadBodyAsync(request);
            string username = Text(body, "username").Trim();
            string password = Text(body, "password");
            string question = Text(body, "security_question").Trim();
            string answer = Text(body, "security_answer").Trim();

            if (username.Length == 0 || password.Length == 0 || question.Length == 0 || answer.Length == 0)
                return Failure("جميع الحقول مطلوبة.");

            if (password != Text(body, "confirm_password"))
                return Failure("كلمتا المرور غير متطابقتين.");

            string? error = store.Register(new StandInUser
            {
                Username = username,
                Password = password,
                SecurityQuestion = question,
                SecurityAnswer = answer
            });

            return error != null
                ? Failure(error)
                : Results.Json(new { success = true, message = "تم إنشاء الحساب بنجاح." });
        });

        api.MapPost("/login.php", async (HttpRequest request, StandInStore store) =>
        {
            var body = await ReadBodyAsync(request);
            string? token = store.Login(Text(body, "username"), Text(body, "password"), out var user);

            if (token == null || user == null)
                return Failure("اسم المستخدم أو كلمة المرور غير صحيحة.");

            return Results.Json(new
            {
                success = true,
                token,
                user = new { username = user.Username, status = user.Status, plan = user.Plan }
            });
        });

        api.MapPost("/forgot-password.php", async (HttpRequest request, StandInStore store) =>
        {
            var user = store.FindUser(Text(await ReadBodyAsync(request), "username"));

            return user == null
                ? Failure("لا يوجد حساب بهذا الاسم.")
                : Results.Json(new { success = true, securityQuestion = user.SecurityQuestion });
        });

        api.MapPost("/verify-security-answer.php", async (HttpRequest request, StandInStore store) =>
        {
            var body = await ReadBodyAsync(request);
            var user = store.FindUser(Text(body, "username"));

            if (user == null)
                return Failure("لا يوجد حساب بهذا الاسم.");

            return string.Equals(user.SecurityAnswer, Text(body, "security_answer").Trim(), StringComparison.OrdinalIgnoreCase)
                ? Results.Json(new { success = true })
                : Failure("إجابة الأمان غير صحيحة.");
        });

        api.MapPublishing(app.Configuration);

        return app;
    }

    internal static IResult Failure(string error, int statusCode = StatusCodes.Status200OK)
    {
        return Results.Json(new { success = false, error }, statusCode: statusCode);
    }

    /// <summary>
    /// The JSON object of the request body, keyed without regard to case; an empty or invalid
    /// body reads as an empty object.
    /// </summary>
    internal static async Task<Dictionary<string, JsonElement>> ReadBodyAsync(HttpRequest request)
    {
        var body = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var document = await JsonDocument.ParseAsync(request.Body);

            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in document.RootElement.EnumerateObject())
                    body[property.Name] = property.Value.Clone();
            }
        }
        catch (JsonException)
        {
        }

        return body;
    }

    internal static string Text(Dictionary<string, JsonElement> body, string key)
    {
        if (!body.TryGetValue(key, out var value))
            return string.Empty;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
            _ => value.GetRawText()
        };
    }
}
