// Stands in for www.movie25.com: its start page and the movie pages under /movies/ that Movie25.xaml.cs
// scans (.movie_play_text a, .movie_pic img, and in .links_quality_about each .playing_button holding
// "url=http://HOST/...'" with its .said_work span).
namespace Sites;

public static class Movie25
{
    public static string MoviePath(Movie m) => $"/movies/{m.Slug().ToLowerInvariant()}-{m.Year}-{m.Id}.html";

    public static IResult Page(string path) =>
        path == "/" ? SitesServer.Index("Movie25", MoviePath) : SitesServer.MoviePage(path, MoviePath, Watch);

    static IResult Watch(Movie m)
    {
        var links = m.Hosts.Select(h =>
            $"<ul class=\"link_row\"><li class=\"link_name\"><a href=\"#\">{h.Host}</a></li>" +
            $"<li class=\"playing_button\"><a href=\"#\" onclick=\"window.open('/redirect.php?url={h.PageUrl}'); return false;\">Play</a></li>" +
            $"<li class=\"said_work\"><span>{h.Works}</span>% said work</li></ul>\n");
        return SitesServer.Html($"{m.Title} ({m.Year}) - Movie25",
            $"<div class=\"movie_pic\"><img src=\"/images/posters/{m.Thumbnail}\" alt=\"\"></div>\n" +
            $"<div class=\"movie_play_text\"><h1><a href=\"{MoviePath(m)}\">{SitesServer.E(m.Title)}</a></h1> ({m.Year})</div>\n" +
            "<div class=\"links_quality_about\">\n" + string.Concat(links) + "</div>");
    }
}
