/*
 * Sends HTTP GET requests, reads each buffered response whole into a byte array and passes it to
 * one static callback. Each request is tagged with a number taken from a static counter. Only the
 * response whose number equals the counter minus one, which is the newest request, is delivered.
 * Cancel advances the counter so that no outstanding request matches. Because the callback is
 * static, each SendGetRequest replaces the callback given by earlier calls.
 */
using System.Net;
using System.IO;
using System;
using System.Windows;

namespace Movie_Downloader
{
    /// <summary>
    /// Pairs a web request with its sequence number, so the completion handler can tell the newest
    /// response from stale ones.
    /// </summary>
    public class Request
    {
        public int id;
        public HttpWebRequest request;
        public byte[] data;
        public Request(int id, HttpWebRequest request)
        {
            this.id = id;
            this.request = request;
            this.data = null;
        }
        public Request(int id, HttpWebRequest request, byte[] data)
        {
            this.id = id;
            this.request = request;
            this.data = data;
        }
    }
    public class AsyncHttp
    {
        private static CALLBACK fnCompleted;
        private static int RequestCount = 0;
        
        public static void Cancel()
        {
            // Example: after requests 0 and 1 the counter is 2. Cancel makes it 3, so neither id
            // equals 3 - 1 and both responses are dropped.
            RequestCount++;
        }

        private static void GetAsyncRequest(IAsyncResult res)
        {                       
            try
            {
                HttpWebRequest req = ((Request)res.AsyncState).request;
                int id = ((Request)res.AsyncState).id;

                // With requests 0, 1 and 2 sent, the counter is 3 and only id 2 is delivered; the
                // others are closed and ignored.
                if (id == RequestCount - 1)
                {
                    HttpWebResponse httpWebResponse = (HttpWebResponse)req.EndGetResponse(res);

                    Stream result = httpWebResponse.GetResponseStream();
                    // Length is read directly because the request was sent with read buffering on.
                    long length = result.Length;
                    byte[] data = new byte[length];

                    result.Read(data, 0, (int)length);

                    // Closing the response closes its stream and releases the connection.
                    httpWebResponse.Close();

                    if (fnCompleted != null)
                    {
                        fnCompleted(data);
                    }
                }
                else
                {
                    // A stale response is still ended and closed, so its connection is released;
                    // a failure there is dropped like the response itself.
                    try
                    {
                        req.EndGetResponse(res).Close();
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Any failure of the newest request reports null to the stored callback, if one
                // was set.
                if (fnCompleted != null)
                    fnCompleted(null);
            }
        }
        public static void SendGetRequest(string url, CALLBACK callbackCompleted)
        {

            try
            {
                fnCompleted = callbackCompleted;

                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(new Uri(url, UriKind.Absolute));
                // Buffering makes the whole body available before the callback runs, so its Length
                // is known there.
                req.AllowReadStreamBuffering = true;
                req.Method = "GET";
                // The id is taken before the increment, so the first request gets 0 and afterwards
                // the counter equals the newest id + 1.
                req.BeginGetResponse(new AsyncCallback(GetAsyncRequest), new Request(RequestCount++, req));

            }
            catch
            {
                
            }
        }        
    }
}
