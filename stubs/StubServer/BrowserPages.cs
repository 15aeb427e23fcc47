// Stand-in for the web pages the app opens in a browser (business site, biz profile, notice links). Not the real sites.
using System.Net;

namespace StubServer;

public static class BrowserPages
{
    public static void Map(WebApplication app, StubState state)
    {
        // Every URL the browser was sent to: each /authorize request and each page below.
        app.MapGet("/stub/opened", () => Results.Json(state.Opened()));

        // Any GET no other route takes answers a plain page naming its path.
        app.MapFallback("{*path}", (HttpRequest req) =>
        {
            state.RecordOpened(req);
            var path = WebUtility.HtmlEncode(req.Path + req.QueryString);
            return Results.Content(
                $"<!doctype html><html><head><meta charset=\"utf-8\"><title>Stub page</title></head>"
                + $"<body><h1>Stand-in page</h1><p>{path}</p></body></html>", "text/html; charset=utf-8");
        }).WithMetadata(new HttpMethodMetadata(["GET"]));
    }
}
