// Stands in for the databases behind the six movie sites (solarmovie.eu, movie25.com, movie2k.to,
// free-tv-video-online.me, tubeplus.me, 1channel.ch) and the video hosts they list: the movies, and for each
// the hosts that carry it, read from catalogue.json. Every page is built from this on each request.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sites;

public sealed class Movie
{
    public int Id { get; set; }
    public string Title { get; set; }
    public int Year { get; set; }
    public string Thumbnail { get; set; }
    public List<HostLink> Hosts { get; set; } = new();

    /// <summary>The title as an address part: "Night of the Living Dead" gives "Night-of-the-Living-Dead" for '-'.</summary>
    public string Slug(char separator = '-') =>
        string.Join(separator, Title.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray())).Where(w => w.Length > 0));
}

/// <summary>One host that carries a movie: its domain, the video's id there, the sites' statistics
/// (views; works = percent "said work", 0 when not rated) and the file behind it: flv, mp4, or none (a host page
/// without video).</summary>
public sealed class HostLink
{
    public string Host { get; set; }
    public string Video { get; set; }
    public int Views { get; set; }
    public int Works { get; set; }
    public string Kind { get; set; }

    [JsonIgnore] public Movie Movie { get; internal set; }

    /// <summary>The site-wide link number (SolarMovie's link_N, Movie2k's mirror): movie id * 100 + position (from 1).</summary>
    [JsonIgnore] public int Link { get; internal set; }

    /// <summary>The domain's first label: "filenuke" for filenuke.com.</summary>
    public string Label => Host.Split('.')[0];

    /// <summary>The host's own page of the video, as Movie25 and 1Channel link it and as the play pages read
    /// their ids ({0} video id, {1} movie slug, {2} domain).</summary>
    public string PageUrl => string.Format(PagePatterns.GetValueOrDefault(Host, "http://www.{2}/{0}"),
        Video, Movie.Slug().ToLowerInvariant(), Host);

    static readonly Dictionary<string, string> PagePatterns = new()
    {
        ["putlocker.com"] = "http://www.putlocker.com/file/{0}",
        ["sockshare.com"] = "http://www.sockshare.com/file/{0}",
        ["nowvideo.eu"] = "http://www.nowvideo.eu/video/{0}",
        ["novamov.com"] = "http://www.novamov.com/video/{0}",
        ["videoweed.es"] = "http://www.videoweed.es/video/{0}",
        ["movshare.net"] = "http://www.movshare.net/video/{0}",
        ["divxstage.eu"] = "http://www.divxstage.eu/video/{0}",
        ["flashx.tv"] = "http://www.flashx.tv/video/{0}/{1}.html",
        ["nosvideo.com"] = "http://nosvideo.com/?v={0}",
        ["played.to"] = "http://played.to/{0}",
    };
}

public static class Catalogue
{
    public static List<Movie> Movies { get; private set; } = new();

    /// <summary>Reads catalogue.json (beside the program unless a path is given).</summary>
    public static void Load(string path = null)
    {
        path ??= Path.Combine(AppContext.BaseDirectory, "catalogue.json");
        var doc = JsonSerializer.Deserialize<CatalogueFile>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        foreach (var movie in doc.Movies)
            for (int i = 0; i < movie.Hosts.Count; i++)
            {
                movie.Hosts[i].Movie = movie;
                movie.Hosts[i].Link = movie.Id * 100 + i + 1;
            }
        Movies = doc.Movies;
    }

    public static HostLink FindLink(int link) => Movies.SelectMany(m => m.Hosts).FirstOrDefault(h => h.Link == link);

    sealed class CatalogueFile { public List<Movie> Movies { get; set; } = new(); }
}
