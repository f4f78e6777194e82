// Stands in for the video hosts that the play pages look a movie up on, and for the sites' link pages that lead
// to them (SolarMovie's /link/play/N, Movie2k's mirror pages: an iframe of the host's page), in the shapes that
// VideoServerHandlers reads, one page per step the play pages announce (step 1 is the link page):
// - form hosts (filenuke, vidbux, allmyvideos, vidxden, played.to: 4 steps; clicktoview, nosvideo, putlocker,
//   sockshare: 5): two forms to continue (POST op=download1, then op=download2, each checked), then the player,
//   whose flashvars name the file, or for 5 steps an XSPF playlist whose track's location is the file;
// - flashx (3): the player cst.php?hash=ID naming its playlist;
// - mobile hosts (nowvideo, novamov, videoweed, movshare, divxstage: 3): mobile/index.php?id=ID, whose flashvars
//   give the file and its key for the player api api/player.api.php?key=KEY&file=ID, answering url=FILE&title=...
// The file is http://www.HOST/videos/movie.flv or .mp4 by the catalogue's kind; a link of kind none has a host
// page saying the file is gone.
using System.Security.Cryptography;
using System.Text;

namespace Sites;

public static class Hosts
{
    static readonly Dictionary<string, int> Steps = new()
    {
        ["filenuke.com"] = 4, ["vidbux.com"] = 4, ["allmyvideos.net"] = 4, ["vidxden.com"] = 4, ["played.to"] = 4,
        ["clicktoview.org"] = 5, ["nosvideo.com"] = 5, ["putlocker.com"] = 5, ["sockshare.com"] = 5, ["flashx.tv"] = 3,
        ["nowvideo.eu"] = 3, ["novamov.com"] = 3, ["videoweed.es"] = 3, ["movshare.net"] = 3, ["divxstage.eu"] = 3,
    };

    static bool Mobile(string host) => Steps.GetValueOrDefault(host) == 3 && host != "flashx.tv";

    static int Forms(string host) => host == "flashx.tv" ? 0 : 2;

    /// <summary>The host's page where a lookup starts (step 2), as the play pages build it from the host link.</summary>
    public static string StartUrl(HostLink h) =>
        Mobile(h.Host) ? $"http://www.{h.Host}/mobile/index.php?id={h.Video}"
        : h.Host == "flashx.tv" ? $"http://play.flashx.tv/nuevo/player/cst.php?hash={h.Video}"
        : h.PageUrl.Replace("/file/", "/embed/");

    /// <summary>SolarMovie's link page /link/play/N (with or without the trailing slash), or null.</summary>
    public static IResult SolarMovieLink(string path)
    {
        var parts = path.Trim('/').Split('/');
        return parts.Length == 3 && parts[0] == "link" && parts[1] == "play" && int.TryParse(parts[2], out int link)
            ? LinkPage(Catalogue.FindLink(link), "SolarMovie") : null;
    }

    /// <summary>Movie2k's mirror page of a host link (Movie2k.MirrorPath), or null.</summary>
    public static IResult Movie2kMirror(string path) =>
        LinkPage(Catalogue.Movies.SelectMany(m => m.Hosts).FirstOrDefault(h => Movie2k.MirrorPath(h) == path), "Movie2k");

    static IResult LinkPage(HostLink h, string site) => h == null ? null :
        SitesServer.Html($"Watch {h.Movie.Title} on {h.Host} - {site}",
            $"<h1>{SitesServer.E(h.Movie.Title)} ({h.Movie.Year})</h1>\n<div class=\"embed\"><iframe src=\"{StartUrl(h)}\" " +
            "width=\"640\" height=\"360\" frameborder=\"0\" scrolling=\"no\"></iframe></div>");

    /// <summary>A host's page for the request, or null when the host or the video is unknown.</summary>
    public static IResult Page(HttpRequest request, string host, string path)
    {
        string id = new[] { "v", "id", "hash", "file" }.Select(k => request.Query[k].ToString())
            .FirstOrDefault(v => v != "") ?? Path.GetFileNameWithoutExtension(path);
        var h = Catalogue.Movies.SelectMany(m => m.Hosts).FirstOrDefault(x =>
            Steps.ContainsKey(x.Host) && (host == x.Host || host.EndsWith("." + x.Host)) && x.Video == id);
        if (h == null) return null;
        string file = $"http://www.{h.Host}/videos/movie.{h.Kind}";
        if (path.StartsWith("/api/"))
            return Results.Content(request.Query["key"] == Token(h, 0)
                ? $"url={file}&title={h.Movie.Slug()}&site_url=http://www.{h.Host}/video/{h.Video}" : "error_msg=invalid key", "text/html");
        if (path.StartsWith("/xml/"))
            return Results.Content("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<playlist version=\"1\" xmlns=\"http://xspf.org/ns/0/\">" +
                $"<trackList><track><title>{SitesServer.E(h.Movie.Title)}</title><location>{file}</location></track></trackList></playlist>\n",
                "text/xml");
        if (h.Kind == "none")
            return SitesServer.Html("File Not Found", "<h2>File Not Found</h2>\n<p>The file you were looking for could not be found, sorry for any inconvenience.</p>");
        if (Mobile(h.Host))
            return SitesServer.Html(h.Movie.Title, $"<div class=\"video\">{SitesServer.E(h.Movie.Title)}</div>\n" +
                $"<script>var flashvars = {{}}; flashvars.domain = \"http://www.{h.Host}\"; flashvars.file = \"{h.Video}\"; " +
                $"flashvars.filekey = \"{Token(h, 0)}\";</script>");
        // A form host: the stage is the form posted, if it is the one this host asked for last.
        int stage = 1;
        if (request.HasFormContentType)
        {
            var form = request.Form;
            int asked = int.TryParse(form["op"].ToString().Replace("download", ""), out int k) ? k : 0;
            if (form["id"] == h.Video && asked >= 1 && form["rand"] == Token(h, asked)) stage = asked + 1;
        }
        if (stage <= Forms(h.Host))
            return SitesServer.Html($"Download {h.Video}", $"<h2>{SitesServer.E(h.Movie.Title)}</h2>\n<form method=\"POST\" action=\"\">\n" +
                $"<input type=\"hidden\" name=\"op\" value=\"download{stage}\">\n<input type=\"hidden\" name=\"id\" value=\"{h.Video}\">\n" +
                $"<input type=\"hidden\" name=\"fname\" value=\"{h.Movie.Slug()}.{h.Kind}\">\n<input type=\"hidden\" name=\"rand\" value=\"{Token(h, stage)}\">\n" +
                $"<input type=\"submit\" name=\"method_free\" value=\"{(stage == 1 ? "Free Download" : "Continue to video")}\">\n</form>");
        string player = Steps[h.Host] - Forms(h.Host) == 3 ? $"playlist: \"http://www.{h.Host}/xml/{h.Video}.xml\"" : $"file: \"{file}\"";
        return SitesServer.Html(h.Movie.Title, "<div id=\"player\">Loading the player...</div>\n" +
            $"<script>var flashvars = {{ {player}, autostart: \"true\" }};</script>");
    }

    /// <summary>A host's check value for a video: the mobile api's key (0) and each form's rand (its number).</summary>
    static string Token(HostLink h, int n) =>
        Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(h.Host + "/" + h.Video + "/" + n))).Substring(0, 16).ToLowerInvariant();
}
