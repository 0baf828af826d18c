// Stand-in for the catalogue server, which this repository does not hold. It listens where
// --urls says, answers GET / for the window's health probe, and serves the dashboard at
// /pulpit/ as a plain page made from <dane>/kartoteka.json (--dane).
using System.Net;

var app = WebApplication.CreateBuilder(args).Build();
string dane = app.Configuration["dane"] ?? "dane";

app.MapGet("/", () => "ok");
app.MapGet("/pulpit/", () =>
{
    string path = Path.Combine(dane, "kartoteka.json");
    string body = File.Exists(path)
        ? "<pre>" + WebUtility.HtmlEncode(File.ReadAllText(path)) + "</pre>"
        : "<p>Kartoteka jest pusta.</p>";
    return Results.Content(
        "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>Kartoteka</title></head><body>" + body + "</body></html>",
        "text/html; charset=utf-8");
});

app.Run();
