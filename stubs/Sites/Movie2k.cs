// Stands in for www.movie2k.to (and its image server img.movie2k.to): its start page and the movie pages that
// Movie2k.xaml.cs scans (#maincontent5 with the http://img.movie2k.to/thumbs/ cover and its title="...", and
// rows "tablemoviesindex2" in #content whose first <a> names the host after its icon and links the mirror
// page). The mirror pages /Title-watch-movie-N.html (N = the host's link number) are built in Hosts.cs.
namespace Sites;

public static class Movie2k
{
    public static string MoviePath(Movie m) => $"/{m.Slug()}-watch-movie-{m.Id}.html";

    public static string MirrorPath(HostLink h) => $"/{h.Movie.Slug()}-watch-movie-{h.Link}.html";

    public static IResult Page(string path) =>
        path == "/" ? SitesServer.Index("Movie2k", MoviePath) : SitesServer.MoviePage(path, MoviePath, Watch);

    static IResult Watch(Movie m)
    {
        var rows = m.Hosts.Select(h =>
            $"<tr id=\"tablemoviesindex2\"><td height=\"20\" width=\"150\"><a href=\"{MirrorPath(h)}\">" +
            $"<img border=\"0\" src=\"http://img.movie2k.to/img/hoster/{h.Label}.png\" width=\"16\" height=\"16\">&nbsp;{h.Host}</a></td>" +
            "<td>DVDRip</td></tr>\n");
        return SitesServer.Html($"{m.Title} ({m.Year}) - watch movie online - Movie2k",
            $"<div id=\"maincontent5\"><div class=\"cover\"><img src=\"http://img.movie2k.to/thumbs/{m.Thumbnail}\" border=\"0\" " +
            $"width=\"105\" alt=\"{SitesServer.E(m.Title)}\" title=\"{SitesServer.E(m.Title)}\"></div>\n" +
            $"<h1>{SitesServer.E(m.Title)} ({m.Year})</h1></div>\n" +
            "<div id=\"content\"><table id=\"tablemoviesindex\"><tbody>\n<tr><th>Hoster</th><th>Quality</th></tr>\n" +
            string.Concat(rows) + "</tbody></table></div>");
    }
}
