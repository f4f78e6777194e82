// Stand-in for Microsoft.Phone.BackgroundTransfer: requests live while the app runs and download with
// HttpClient into isolated storage at their DownloadLocation, raising their events on the UI thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Microsoft.Phone.BackgroundTransfer
{
    public enum TransferStatus
    {
        None, Transferring, Waiting, WaitingForWiFi, WaitingForExternalPower, WaitingForExternalPowerDueToBatterySaverMode,
        WaitingForNonVoiceBlockingNetwork, Paused, Completed, Unknown
    }

    [Flags]
    public enum TransferPreferences { None = 0, AllowCellular = 1, AllowBattery = 2, AllowCellularAndBattery = 3 }

    public class BackgroundTransferEventArgs : EventArgs
    {
        public BackgroundTransferEventArgs(BackgroundTransferRequest request) { Request = request; }
        public BackgroundTransferRequest Request { get; private set; }
    }

    public class BackgroundTransferRequest
    {
        internal readonly CancellationTokenSource Cancel = new CancellationTokenSource();

        public BackgroundTransferRequest(Uri requestUri) { RequestUri = requestUri; }
        public Uri RequestUri { get; private set; }
        public string RequestId { get; } = Guid.NewGuid().ToString();
        public string Method { get; set; }
        public Uri DownloadLocation { get; set; }
        public string Tag { get; set; }
        public TransferPreferences TransferPreferences { get; set; }
        public TransferStatus TransferStatus { get; internal set; }
        public long StatusCode { get; internal set; }
        public long BytesReceived { get; internal set; }
        public long TotalBytesToReceive { get; internal set; } = -1;
        public event EventHandler<BackgroundTransferEventArgs> TransferStatusChanged;
        public event EventHandler<BackgroundTransferEventArgs> TransferProgressChanged;

        internal void Report(bool statusChanged)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                var handler = statusChanged ? TransferStatusChanged : TransferProgressChanged;
                if (handler != null) handler(this, new BackgroundTransferEventArgs(this));
            });
        }
    }

    public static class BackgroundTransferService
    {
        static readonly List<BackgroundTransferRequest> requests = new List<BackgroundTransferRequest>();

        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get { lock (requests) return requests.ToArray(); }
        }

        public static void Add(BackgroundTransferRequest request)
        {
            lock (requests)
            {
                if (requests.Exists(r => r.DownloadLocation.ToString() == request.DownloadLocation.ToString()))
                    throw new InvalidOperationException("A request with the same download location is already queued.");
                requests.Add(request);
            }
            request.TransferStatus = TransferStatus.Waiting;
            Task.Run(() => Download(request));
        }

        /// <summary>Removes the request; one still transferring is cancelled and its partial file deleted.</summary>
        public static void Remove(BackgroundTransferRequest request)
        {
            lock (requests) requests.Remove(request);
            request.Cancel.Cancel();
        }

        static async Task Download(BackgroundTransferRequest r)
        {
            string path = r.DownloadLocation.ToString(), part = path + ".part";
            try
            {
                using (var http = new HttpClient())
                using (var response = await http.GetAsync(r.RequestUri, HttpCompletionOption.ResponseHeadersRead, r.Cancel.Token))
                {
                    r.StatusCode = (int)response.StatusCode;
                    r.TotalBytesToReceive = response.Content.Headers.ContentLength ?? -1;
                    r.TransferStatus = TransferStatus.Transferring;
                    r.Report(true);
                    using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        using (var input = await response.Content.ReadAsStreamAsync())
                        using (var output = store.CreateFile(part))
                        {
                            var buffer = new byte[65536];
                            int n;
                            while ((n = await input.ReadAsync(buffer, 0, buffer.Length, r.Cancel.Token)) > 0)
                            {
                                output.Write(buffer, 0, n);
                                r.BytesReceived += n;
                                r.Report(false);
                            }
                        }
                        if (store.FileExists(path)) store.DeleteFile(path);
                        store.MoveFile(part, path);
                    }
                }
            }
            catch (Exception)
            {
                using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                    if (store.FileExists(part)) store.DeleteFile(part);
                if (r.Cancel.IsCancellationRequested) return;
            }
            r.TransferStatus = TransferStatus.Completed;
            r.Report(true);
        }
    }
}
