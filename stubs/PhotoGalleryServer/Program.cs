// Stand-in for the photo gallery site www.photo-gallery.example, which can't be had: its ad
// flags and banner pages, its sign-in and sign-up pages and its upload, with just what the program
// reads of them. Settings from the command line: --urls (where to listen), --flags (what
// myoindex.php answers, default VISCOM1), --users (comma-separated name:password pairs that may
// sign in), --uploads (the folder uploaded photos are stored in, default uploads).

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var flags = app.Configuration["flags"] ?? "VISCOM1";
var uploads = app.Configuration["uploads"] ?? "uploads";
var users = new Dictionary<string, string>();
foreach (var pair in (app.Configuration["users"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
{
    var parts = pair.Split(':', 2);
    users[parts[0]] = parts.Length > 1 ? parts[1] : "";
}

bool IsUser(string? name, string? password) =>
    name != null && users.TryGetValue(name, out var known) && known == password;

IResult Banner(string name) =>
    Results.Content($"<html><body><p>Photo gallery banner ({name})</p></body></html>", "text/html");

// Without pcode: the ad flags the program reads; with it: the first banner.
app.MapGet("/myoindex.php", (string? pcode) =>
    pcode == null ? Results.Text(flags, "text/plain") : Banner("myoindex.php"));

app.MapGet("/myoindex2.php", () => Banner("myoindex2.php"));

app.MapGet("/social-galleries/index.php/login2/", (string? username, string? password) =>
    Results.Text(IsUser(username, password) ? "success" : "failed", "text/plain"));

app.MapGet("/social-galleries/index.php/signup", () =>
    Results.Content("<html><body><p>Sign-up is not open on this stand-in: users are given to the server " +
        "with --users name:password.</p></body></html>", "text/html"));

// The request's body is the photo; it is stored under the last part of its file name.
app.MapPost("/social-galleries/index.php/upload/", async (HttpRequest request, string? username, string? password, string filename) =>
{
    if (!IsUser(username, password))
    {
        return Results.StatusCode(StatusCodes.Status403Forbidden);
    }
    Directory.CreateDirectory(uploads);
    using (var file = File.Create(Path.Combine(uploads, Path.GetFileName(filename.Replace('\\', '/')))))
    {
        await request.Body.CopyToAsync(file);
    }
    return Results.Text("success", "text/plain");
});

app.Run();
