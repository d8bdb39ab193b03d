// Stand-in for the project site's API, in memory, so the launcher can be tried and tested here.
// It serves game/, with the client jar built from stubs/Client at start; dotnet run sets this folder as cwd.
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;

var classes = Directory.CreateTempSubdirectory().FullName;
Process.Start("javac", ["-d", classes, "../Client/Client.java"]).WaitForExit();
Process.Start("jar", ["cfe", "game/client.jar", "Client", "-C", classes, "."]).WaitForExit();

var accounts = new[]
{
    new Account("Steve", "steve@example.com", "Администратор", "head.png"),
    new Account("Alex", "alex@example.com", "Игрок", null),
};
var passwords = new ConcurrentDictionary<string, string> { ["steve@example.com"] = "steve123", ["alex@example.com"] = "alex123" };
var sessions = new ConcurrentDictionary<string, Account>();
var app = WebApplication.Create(args);

app.MapGet("api/status", () => new { online = true, players = sessions.Values.Distinct().Count(), max = 20 });
app.MapPost("api/login", (Credentials credentials) =>
{
    if (accounts.FirstOrDefault(account => account.Email == credentials.Email) is not { } account
        || passwords[account.Email] != credentials.Password)
    {
        return Error(401, "Неверный email или пароль.");
    }

    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    sessions[token] = account;
    return Results.Ok(new { token });
});
app.MapGet("api/profile", (HttpRequest request) => Caller(request) is { } account
    ? Results.Ok(new { account.Username, account.Email, account.Status, headUrl = account.Head })
    : Error(401, "Нужно войти."));
app.MapPost("api/password", (HttpRequest request, Credentials credentials) =>
{
    if (Caller(request) is not { } account)
    {
        return Error(401, "Нужно войти.");
    }

    if (credentials.Password is not { Length: >= 6 } password)
    {
        return Error(400, "Пароль должен быть не короче 6 символов.");
    }

    passwords[account.Email] = password;
    return Results.Ok(new { });
});
app.MapGet("api/manifest", () => new
{
    version = "1.0",
    mainClass = "Client",
    classpath = new[] { "client.jar" },
    files = Directory.EnumerateFiles("game", "*", SearchOption.AllDirectories).Order().Select(file => new
    {
        path = Path.GetRelativePath("game", file).Replace('\\', '/'),
        sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))),
    }),
});
app.MapGet("files/{**path}", (string path) => Results.File(Path.GetFullPath(Path.Combine("game", path))));
app.MapGet("head.png", () => Results.File(Path.GetFullPath("head.png"), "image/png"));
app.Run("http://localhost:5080");

Account? Caller(HttpRequest request) =>
    sessions.GetValueOrDefault(request.Headers.Authorization.ToString().Replace("Bearer ", string.Empty));

IResult Error(int status, string error) => Results.Json(new { error }, statusCode: status);

record Account(string Username, string Email, string Status, string? Head);

record Credentials(string? Email, string? Password);
