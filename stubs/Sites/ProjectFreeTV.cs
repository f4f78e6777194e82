// Stands in for www.free-tv-video-online.me (Project Free TV): its movies index /movies/ and the movie pages
// under /movies/ whose source ProjectFreeTV.xaml.cs reads (the /img/posters/ image, the next <h1>, and links
// http://www.free-tv-video-online.me/player/HOST.php?id=ID each followed by its "N% Said Work", none for a link
// not rated yet: works 0).
namespace Sites;

public static class ProjectFreeTV
{
    const string Site = "http://www.free-tv-video-online.me";

    public static string MoviePath(Movie m) => $"/movies/{m.Slug('_').ToLowerInvariant()}_{m.Year}.html";

    public static IResult Page(string path) =>
        path is "/" or "/movies/" ? SitesServer.Index("Project Free TV - Movies", MoviePath)
            : SitesServer.MoviePage(path, MoviePath, Watch);

    static IResult Watch(Movie m)
    {
        var rows = m.Hosts.Select(h =>
            $"<tr><td class=\"mnllinklist\"><a href=\"{Site}/player/{h.Label}.php?id={h.Video}\" target=\"_blank\">Watch on {h.Host}</a></td>" +
            (h.Works > 0 ? $"<td><span class=\"said\">&nbsp;{h.Works}% Said Work</span></td></tr>\n" : "<td></td></tr>\n"));
        return SitesServer.Html($"{m.Title} ({m.Year}) - Project Free TV",
            $"<div class=\"poster\"><img src=\"{Site}/img/posters/{m.Thumbnail}\" alt=\"\"></div>\n" +
            $"<h1>{SitesServer.E(m.Title)}</h1>\n<p>{m.Year}</p>\n<table class=\"links\">\n" + string.Concat(rows) + "</table>");
    }
}
