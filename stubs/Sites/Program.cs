// Stands in for the internet the app reaches: runs the local replacement of its web servers (the six movie
// sites, the video hosts, appconfig.example) as an HTTP proxy on 127.0.0.1, for the start script.
namespace Sites;

public static class Program
{
    public static void Main(string[] args)
    {
        int port = 8080;
        int i = Array.IndexOf(args, "--port");
        if (i >= 0 && i + 1 < args.Length) port = int.Parse(args[i + 1]);
        var app = SitesServer.Start(port);
        Console.WriteLine("Sites listening on " + SitesServer.Url);
        app.WaitForShutdown();
    }
}
