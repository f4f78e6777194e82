// Stands in for www.tubeplus.me: its start page and the player pages /player/ID/Title/ that Tubeplus.xaml.cs
// scans (#title h1, the first <link>'s href as thumbnail, and in .wonline each .online entry holding
// javascript:show('VIDEO','TITLE','HOST') and "N% said work").
namespace Sites;

public static class Tubeplus
{
    public static string MoviePath(Movie m) => $"/player/{m.Id}/{m.Slug('_')}/";

    public static IResult Page(string path) =>
        path == "/" ? SitesServer.Index("TubePlus", MoviePath) : SitesServer.MoviePage(path, MoviePath, Watch);

    static IResult Watch(Movie m)
    {
        var entries = m.Hosts.Select(h =>
            $"<div class=\"online\"><a class=\"link\" href=\"javascript:show('{h.Video}','{m.Slug('_')}','{h.Host}')\">{h.Host}</a> " +
            $"<span class=\"rating\">{h.Works}% said work</span></div>\n");
        return SitesServer.Html($"{m.Title} ({m.Year}) - TubePlus",
            $"<div id=\"title\"><h1>{SitesServer.E(m.Title)}</h1><span class=\"year\">{m.Year}</span></div>\n" +
            "<div class=\"wonline\">\n" + string.Concat(entries) + "</div>\n<div id=\"player\"></div>\n" +
            "<script>function show(id, title, host) { document.getElementById('player').innerHTML = host + ': ' + id; }</script>",
            $"<link rel=\"image_src\" href=\"/resources/thumbs/{m.Thumbnail}\">");
    }
}
