// Stand-in for the Lorvivel upload server, which cannot be had here. PUT /{folder}/{name} with
// the right Basic authentication stores the body as {Storage}/{folder}/{name}; a wrong or
// missing username or password gets 401 and stores nothing. Storage, Username and Password are
// its settings, e.g. --Storage /tmp/lorvivel --Username u --Password p --urls http://127.0.0.1:5080
using System.Text;

var app = WebApplication.CreateBuilder(args).Build();
var storage = app.Configuration["Storage"]!;
var expected = "Basic " + Convert.ToBase64String(
    Encoding.UTF8.GetBytes($"{app.Configuration["Username"]}:{app.Configuration["Password"]}"));

app.MapPut("/{folder}/{name}", async (string folder, string name, HttpRequest request) =>
{
    if (request.Headers.Authorization.ToString() != expected)
        return Results.Unauthorized();

    Directory.CreateDirectory(Path.Combine(storage, folder));
    await using var file = File.Create(Path.Combine(storage, folder, name));
    await request.Body.CopyToAsync(file);
    return Results.Created();
});

app.Run();
