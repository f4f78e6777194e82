// Stands in for www.1channel.ch: its front page (featured_movie_item tiles, which MainPage.xaml.cs parses, and
// a list of movies) and the watch pages /watch-ID-Title that 1Channel.xaml.cs scans (.index_container
// .titles a, .movie_thumb img, .movie_version_link a whose href carries Base64 url= and domain= each followed
// by &, and .version_veiws). The host names are written by the page's own script, as on the real site.
using System.Text;

namespace Sites;

public static class OneChannel
{
    public static string MoviePath(Movie m) => $"/watch-{m.Id}-{m.Slug()}";

    public static IResult Page(string path) => path == "/" ? Front() : SitesServer.MoviePage(path, MoviePath, Watch);

    static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    static IResult Front()
    {
        var movies = Catalogue.Movies;
        var tiles = Enumerable.Range(0, movies.Count == 0 ? 0 : 6).Select(i => movies[i % movies.Count]).Select(m =>
            $"<div class=\"featured_movie_item\"><a href=\"{MoviePath(m)}\"><img src=\"http://www.1channel.ch/images/featured/{m.Thumbnail}\" " +
            $"alt=\"{SitesServer.E(m.Title)}\"></a></div>\n");
        var items = movies.Select(m =>
            $"<div class=\"index_item\"><a href=\"{MoviePath(m)}\" title=\"Watch {SitesServer.E(m.Title)} ({m.Year})\">{SitesServer.E(m.Title)} ({m.Year})</a></div>\n");
        return SitesServer.Html("1Channel - Watch movies online",
            "<div class=\"featured\">\n" + string.Concat(tiles) + "</div>\n<div class=\"index_container\">\n" + string.Concat(items) + "</div>");
    }

    static IResult Watch(Movie m)
    {
        var versions = m.Hosts.Select((h, i) =>
            "<table class=\"movie_version\"><tbody><tr>" +
            $"<td class=\"movie_version_link\"><span><a href=\"/external.php?title={m.Slug()}&amp;url={B64(h.PageUrl)}&amp;domain={B64(h.Host)}&amp;loggedin=0\" target=\"_blank\">Version {i + 1}</a></span></td>" +
            $"<td class=\"movie_version_alt\"><span class=\"version_host\"><script>document.write('{h.Host}');</script></span></td>" +
            $"<td><span class=\"version_veiws\"> {h.Views} views</span></td></tr></tbody></table>\n");
        return SitesServer.Html($"Watch {m.Title} ({m.Year}) online - 1Channel",
            "<div class=\"index_container\">\n" +
            $"<div class=\"titles\"><h1><a href=\"{MoviePath(m)}\">{SitesServer.E(m.Title)}</a> ( {m.Year} )</h1></div>\n" +
            $"<div class=\"movie_thumb\"><img src=\"/images/thumbs/{m.Thumbnail}\" alt=\"{SitesServer.E(m.Title)}\"></div>\n" +
            string.Concat(versions) + "</div>");
    }
}
