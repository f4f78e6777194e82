// Stands in for the web servers the app names: the six movie sites, the video hosts (Hosts.cs, with the sites'
// link pages to them), the app's config server appconfig.example, and the image servers of thumbnails and icons.
// It takes the app's requests as an HTTP proxy (absolute-form request lines) and routes them by Host.
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Sites;

public static class SitesServer
{
    /// <summary>The bound base address, e.g. http://127.0.0.1:41234, once Start has run.</summary>
    public static string Url;

    /// <summary>The desc of each new-user report received by appconfig.example/adduser.php, oldest first.</summary>
    public static List<string> NewUsers { get; } = new();

    /// <summary>Starts the server on 127.0.0.1 (port 0: a free port) and returns it running.</summary>
    public static WebApplication Start(int port = 0)
    {
        Catalogue.Load();
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.Run(context => (Route(context.Request) ?? Results.NotFound()).ExecuteAsync(context));
        app.Start();
        Url = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        return app;
    }

    static IResult Route(HttpRequest request)
    {
        string host = request.Host.Host.ToLowerInvariant();
        if (host.StartsWith("www.")) host = host.Substring(4);
        string path = request.Path.Value ?? "/";
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (path.StartsWith("/videos/")) return Video(ext.TrimStart('.'));
        if (ext is ".png" or ".jpg" or ".jpeg" || (host == "google.com" && path == "/s2/favicons"))
            return Results.Bytes(Png, "image/png");
        return host switch
        {
            "appconfig.example" => ConfigServer(request, path),
            "solarmovie.eu" => SolarMovie.Page(path) ?? Hosts.SolarMovieLink(path),
            "movie25.com" => Movie25.Page(path),
            "movie2k.to" => Movie2k.Page(path) ?? Hosts.Movie2kMirror(path),
            "free-tv-video-online.me" => ProjectFreeTV.Page(path),
            "tubeplus.me" => Tubeplus.Page(path),
            "1channel.ch" => OneChannel.Page(path),
            _ => Hosts.Page(request, host, path),
        };
    }

    // appconfig.example: the app's own server (App.xaml.cs): its config, new-user reports, the help video.
    static IResult ConfigServer(HttpRequest request, string path)
    {
        switch (path)
        {
            case "/flashcinema/config.txt":
                return Results.Text(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.txt")));
            case "/adduser.php":
                lock (NewUsers) NewUsers.Add(request.Query["desc"].ToString());
                return Results.Text("OK");
            case "/flashcinema/tutorial.mp4":
                return Video("mp4");
            default:
                return null;
        }
    }

    /// <summary>The video file of that kind (flv, mp4) from videos/, served with byte ranges.</summary>
    public static IResult Video(string kind)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "videos", "movie." + kind);
        if (kind is not ("flv" or "mp4") || !File.Exists(path)) return Results.NotFound();
        return Results.File(path, kind == "mp4" ? "video/mp4" : "video/x-flv", enableRangeProcessing: true);
    }

    // ----- helpers for the site pages -----

    public static string E(object text) => WebUtility.HtmlEncode(text?.ToString());

    /// <summary>A page of the site: a link home ("/") above the body, as the sites' headers have.</summary>
    public static IResult Html(string title, string body, string head = "") =>
        Results.Content($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{E(title)}</title>{head}</head>\n<body>\n<p class=\"nav\"><a href=\"/\">Home</a></p>\n{body}\n</body></html>\n",
            "text/html; charset=utf-8");

    /// <summary>A site's start page: its name and a link to each movie's page.</summary>
    public static IResult Index(string site, Func<Movie, string> moviePath) =>
        Html(site, $"<h1>{E(site)}</h1>\n<ul class=\"movies\">\n" + string.Concat(Catalogue.Movies.Select(m =>
            $"<li><a href=\"{moviePath(m)}\">{E(m.Title)} ({m.Year})</a></li>\n")) + "</ul>");

    /// <summary>The page of the movie whose address is path, or null.</summary>
    public static IResult MoviePage(string path, Func<Movie, string> moviePath, Func<Movie, IResult> page)
    {
        var movie = Catalogue.Movies.FirstOrDefault(m => moviePath(m) == path);
        return movie == null ? null : page(movie);
    }

    /// <summary>A blank 1x1 PNG, built here, for every thumbnail, logo and icon.</summary>
    public static readonly byte[] Png = MakePng();

    static byte[] MakePng()
    {
        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
        void Chunk(string type, byte[] data)
        {
            var b = new byte[data.Length + 12];
            BinaryPrimitives.WriteInt32BigEndian(b, data.Length);
            System.Text.Encoding.ASCII.GetBytes(type, 0, 4, b, 4);
            data.CopyTo(b, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < b.Length - 4; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (0u - (crc & 1)));
            }
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(b.Length - 4), ~crc);
            png.Write(b);
        }
        Chunk("IHDR", new byte[] { 0, 0, 0, 1, 0, 0, 0, 1, 8, 6, 0, 0, 0 }); // 1x1, 8-bit RGBA
        var pixels = new MemoryStream();
        using (var z = new ZLibStream(pixels, CompressionLevel.Optimal, true)) z.Write(new byte[] { 0, 0, 0, 0, 0 });
        Chunk("IDAT", pixels.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }
}
