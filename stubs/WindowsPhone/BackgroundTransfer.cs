// Stand-in for Microsoft.Phone.BackgroundTransfer: requests download with HttpClient into isolated storage at
// their DownloadLocation, raising their events on the UI thread. As on the phone, the queue outlives the app:
// it is kept as JSON in BackgroundTransfers.json beside the isolated storage (the local application data
// folder), written at each add, remove and change of status, and read when the app first asks for it. A
// request that had not finished then downloads again from its start, as the phone's service would have run it
// meanwhile; a finished one stays Completed, with its byte counts, until it is removed.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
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
        [JsonInclude] public Uri RequestUri { get; private set; }
        [JsonInclude] public string RequestId { get; private set; } = Guid.NewGuid().ToString();
        /// <summary>
        /// Method is never read here: Download always sends GET, whereas the phone's service also
        /// accepts POST.
        /// </summary>
        public string Method { get; set; }
        public Uri DownloadLocation { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// TransferPreferences is ignored in this stub, so every request starts at once. On the
        /// phone, a request without AllowCellular or AllowBattery waits for Wi-Fi or external
        /// power.
        /// </summary>
        public TransferPreferences TransferPreferences { get; set; }
        [JsonInclude] public TransferStatus TransferStatus { get; internal set; }
        [JsonInclude] public long StatusCode { get; internal set; }
        [JsonInclude] public long BytesReceived { get; internal set; }
        [JsonInclude] public long TotalBytesToReceive { get; internal set; } = -1;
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
        static readonly object gate = new object();
        static readonly string QueueFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BackgroundTransfers.json");
        static List<BackgroundTransferRequest> requests;

        /// <summary>The queue, read from the phone's storage the first time; its unfinished requests go on downloading.</summary>
        static List<BackgroundTransferRequest> Queue
        {
            get
            {
                lock (gate)
                {
                    if (requests == null)
                    {
                        requests = File.Exists(QueueFile)
                            ? JsonSerializer.Deserialize<List<BackgroundTransferRequest>>(File.ReadAllText(QueueFile))
                            : new List<BackgroundTransferRequest>();
                        foreach (var r in requests)
                            if (r.TransferStatus != TransferStatus.Completed) Task.Run(() => Download(r));
                    }
                    return requests;
                }
            }
        }

        static void Save()
        {
            lock (gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(QueueFile));
                File.WriteAllText(QueueFile, JsonSerializer.Serialize(requests));
            }
        }

        public static IEnumerable<BackgroundTransferRequest> Requests
        {
            get { lock (gate) return Queue.ToArray(); }
        }

        public static void Add(BackgroundTransferRequest request)
        {
            lock (gate)
            {
                // This stub accepts any DownloadLocation. The phone's Add requires it to lie under
                // /shared/transfers and throws otherwise.
                if (Queue.Exists(r => r.DownloadLocation.ToString() == request.DownloadLocation.ToString()))
                    throw new InvalidOperationException("A request with the same download location is already queued.");
                requests.Add(request);
                request.TransferStatus = TransferStatus.Waiting;
                Save();
            }
            Task.Run(() => Download(request));
        }

        /// <summary>Removes the request; one still transferring is cancelled and its partial file deleted.</summary>
        public static void Remove(BackgroundTransferRequest request)
        {
            lock (gate)
            {
                Queue.Remove(request);
                Save();
            }
            request.Cancel.Cancel();
        }

        static async Task Download(BackgroundTransferRequest r)
        {
            string path = r.DownloadLocation.ToString(), part = path + ".part";
            r.BytesReceived = 0;
            try
            {
                using (var http = new HttpClient())
                using (var response = await http.GetAsync(r.RequestUri, HttpCompletionOption.ResponseHeadersRead, r.Cancel.Token))
                {
                    r.StatusCode = (int)response.StatusCode;
                    r.TotalBytesToReceive = response.Content.Headers.ContentLength ?? -1;
                    r.TransferStatus = TransferStatus.Transferring;
                    Save();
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
            // A failed download also ends as Completed, as on the phone. Unlike the phone, this
            // stub has no TransferError to tell it apart; only StatusCode, which stays 0 when no
            // response arrived, shows it.
            r.TransferStatus = TransferStatus.Completed;
            Save();
            r.Report(true);
        }
    }
}
