// Stands in for www.solarmovie.eu: its start page and a movie's watch page, whose link table SolarMovie.xaml.cs
// scans (title span of .withButtonInside before "<em", .coverImage img, .dataTable tbody rows "link_N" with
// the host in the first <a>, a second <a>, and .viewsCell). The link pages /link/play/N are built in Hosts.cs.
namespace Sites;

public static class SolarMovie
{
    public static string MoviePath(Movie m) => $"/watch-{m.Slug().ToLowerInvariant()}-{m.Year}.html";

    public static IResult Page(string path) =>
        path == "/" ? SitesServer.Index("SolarMovie", MoviePath) : SitesServer.MoviePage(path, MoviePath, Watch);

    static IResult Watch(Movie m)
    {
        var rows = m.Hosts.Select(h =>
            $"<tr id=\"link_{h.Link}\"><td class=\"domainCell\"><a href=\"/link/show/{h.Link}/\">{h.Host}</a></td>" +
            $"<td class=\"playCell\"><a href=\"/link/play/{h.Link}/\">Play now</a></td><td class=\"viewsCell\">{h.Views}</td></tr>\n");
        return SitesServer.Html($"Watch {m.Title} ({m.Year}) online - SolarMovie",
            $"<div class=\"coverImage\"><img src=\"/images/covers/{m.Thumbnail}\" alt=\"{SitesServer.E(m.Title)}\"></div>\n" +
            $"<h1 class=\"withButtonInside\"><span>{SitesServer.E(m.Title)} <em>({m.Year})</em></span></h1>\n" +
            "<table class=\"dataTable\"><thead><tr><th>Host</th><th>Link</th><th>Views</th></tr></thead><tbody>\n" +
            "<tr class=\"sponsored\"><td colspan=\"3\">Sponsored: download in HD</td></tr>\n" + // a row without id
            string.Concat(rows) + "</tbody></table>");
    }
}
