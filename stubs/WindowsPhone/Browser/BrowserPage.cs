// Stands in for the phone's built-in browser engine (Internet Explorer inside WebBrowser): fetches a page
// over HTTP, runs its scripts with AngleSharp.Js, and evaluates InvokeScript("eval", ...) code in it.
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Js;

namespace Microsoft.Phone.Controls
{
    public sealed class BrowserPage
    {
        static readonly HttpClient Http = new HttpClient(); // default proxy (http_proxy), follows redirects

        readonly IDocument document;

        BrowserPage(IDocument document, Uri uri) { this.document = document; Uri = uri; }

        /// <summary>The final address, after redirects.</summary>
        public Uri Uri { get; }

        /// <summary>Fetches the page and loads it with scripting on; throws on a network failure or a
        /// non-success status. headers: "Name: value" lines, as the phone's Navigate takes them.</summary>
        public static BrowserPage Load(Uri uri, string method = "GET", byte[] body = null, string headers = null)
        {
            // Off the caller's thread, so that a UI thread with its own synchronization context cannot deadlock.
            return Task.Run(() => LoadAsync(uri, method, body, headers)).GetAwaiter().GetResult();
        }

        static async Task<BrowserPage> LoadAsync(Uri uri, string method, byte[] body, string headers)
        {
            var request = new HttpRequestMessage(new HttpMethod(method ?? "GET"), uri);
            if (body != null) request.Content = new ByteArrayContent(body);
            foreach (var line in (headers ?? "").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon <= 0) continue;
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (!request.Headers.TryAddWithoutValidation(name, value))
                {
                    request.Content ??= new ByteArrayContent(Array.Empty<byte>());
                    request.Content.Headers.Remove(name);
                    request.Content.Headers.TryAddWithoutValidation(name, value);
                }
            }
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            byte[] content = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            Uri final = response.RequestMessage?.RequestUri ?? uri;
            string type = response.Content.Headers.ContentType?.ToString() ?? "text/html";

            var context = BrowsingContext.New(Configuration.Default
                .WithDefaultLoader(new AngleSharp.Io.LoaderOptions { IsResourceLoadingEnabled = true }).WithJs());
            var document = await context.OpenAsync(r => r.Content(new System.IO.MemoryStream(content), true)
                .Address(final).Header("Content-Type", type)).ConfigureAwait(false);
            await document.WaitUntilAvailable().ConfigureAwait(false);
            return new BrowserPage(document, final);
        }

        /// <summary>Runs code in the page and returns its value as string, double, bool, or null for
        /// undefined and null; throws when the script throws.</summary>
        public object Eval(string code)
        {
            // Wrapped so that undefined comes back as null (ExecuteScript alone turns it into "undefined").
            string wrapped = "(function(){ var v = (0, eval)(" + JsonSerializer.Serialize(code) + "); return v === undefined ? null : v; })()";
            object value = document.ExecuteScript(wrapped);
            return value switch
            {
                null or string or bool or double => value,
                IConvertible c when c.GetTypeCode() is >= TypeCode.SByte and <= TypeCode.Decimal => Convert.ToDouble(c),
                _ => value.ToString(),
            };
        }
    }
}
