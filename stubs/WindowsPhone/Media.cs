// Stand-in for the phone's MediaElement and MediaStreamSource (System.Windows.Controls, System.Windows.Media): a
// renderer that opens a source and pulls its samples in real time, counting them; nothing is decoded or shown.
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Media;

[assembly: InternalsVisibleTo("Tests")]

namespace System.Windows
{
    /// <summary>A length of time; a source whose length is not known has zero.</summary>
    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; private set; }
    }
}

namespace System.Windows.Media
{
    public enum MediaElementState { Closed, Opening, Buffering, Playing, Paused, Stopped }
    public enum MediaStreamType { Audio, Video }
    public enum MediaStreamAttributeKeys { CodecPrivateData, VideoFourCC, Height, Width }
    public enum MediaSourceAttributesKeys { CanSeek, Duration }
    public enum MediaSampleAttributeKeys { }
    public enum MediaStreamSourceDiagnosticKind { FreeMemory, BufferLevelInMilliseconds, BufferLevelInBytes }
    public enum Stretch { Uniform = 2, UniformToFill = 3 }

    public class MediaStreamDescription
    {
        internal readonly MediaStreamType Type;
        internal readonly Dictionary<MediaStreamAttributeKeys, string> MediaAttributes;

        public MediaStreamDescription(MediaStreamType type, IDictionary<MediaStreamAttributeKeys, string> mediaStreamAttributes)
        {
            Type = type;
            MediaAttributes = new Dictionary<MediaStreamAttributeKeys, string>(mediaStreamAttributes);
        }
    }

    /// <summary>Count bytes of Stream from offset, due at Timestamp (100 ns units); a null Stream ends its stream.</summary>
    public class MediaStreamSample
    {
        internal readonly MediaStreamDescription Description;
        internal readonly Stream Stream;
        internal readonly long Count, Timestamp;

        public MediaStreamSample(MediaStreamDescription mediaStreamDescription, Stream stream, long offset, long count,
            long timestamp, IDictionary<MediaSampleAttributeKeys, string> attributes)
        {
            Description = mediaStreamDescription;
            Stream = stream;
            Count = count;
            Timestamp = timestamp;
        }
    }

    /// <summary>The element calls the protected methods on its worker threads; the source answers with the Report methods.</summary>
    public abstract class MediaStreamSource
    {
        internal System.Windows.Controls.MediaElement Element;
        internal object Session;

        protected abstract void OpenMediaAsync();
        protected abstract void GetSampleAsync(MediaStreamType mediaStreamType);
        protected abstract void SeekAsync(long seekToTime);
        protected abstract void CloseMedia();
        protected abstract void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription);
        protected abstract void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind);

        protected void ReportOpenMediaCompleted(IDictionary<MediaSourceAttributesKeys, string> mediaStreamAttributes,
            IEnumerable<MediaStreamDescription> availableMediaStreams) { Element.Opened(Session, mediaStreamAttributes, availableMediaStreams.ToList()); }
        protected void ReportGetSampleCompleted(MediaStreamSample mediaStreamSample) { Element.SampleReported(Session, mediaStreamSample); }
        protected void ReportGetSampleProgress(double bufferingProgress) { Element.Progress(Session, bufferingProgress); }
        protected void ReportSeekCompleted(long timeSeekedTo) { }
        protected void ErrorOccurred(string errorDescription) { Element.Failed(Session, errorDescription); }

        internal void Open() { OpenMediaAsync(); }
        internal void Request(MediaStreamType mediaStreamType) { GetSampleAsync(mediaStreamType); }
        internal void Close() { CloseMedia(); }
    }
}

namespace System.Windows.Controls
{
    public class MediaElement : Control
    {
        /// <summary>One described stream of the open source: what the renderer has played of it.</summary>
        internal sealed class Track
        {
            internal MediaStreamDescription Description;
            internal readonly BlockingCollection<MediaStreamSample> Reported = new BlockingCollection<MediaStreamSample>();
            internal long Samples, Bytes, First, Last;   // First and Last are timestamps
            internal bool Ended;
        }

        readonly object gate = new object();
        volatile object session;        // a new object for each source; work for an older one is dropped
        MediaStreamSource streamSource;
        Uri source;
        volatile MediaElementState state;
        long clock, runningSince, position;   // the play clock (100 ns units) runs only while Playing
        TimeSpan duration;
        string error;
        bool unloaded;                  // set while its page is left: it raises nothing
        internal List<Track> Tracks = new List<Track>();
        internal int VideoWidth, VideoHeight;

        public double Volume { get; set; } = 0.5;
        public TimeSpan BufferingTime { get; set; }
        public Stretch Stretch { get; set; }
        public event RoutedEventHandler CurrentStateChanged;

        public MediaElementState CurrentState { get { return state; } }
        public Duration NaturalDuration { get { return new Duration(duration); } }

        /// <summary>The last sample's timestamp for a stream source; the play clock for a plain one, where setting it seeks.</summary>
        public TimeSpan Position
        {
            get { lock (gate) return TimeSpan.FromTicks(streamSource != null ? position : Clock()); }
            set { lock (gate) if (streamSource == null && session != null) { clock = value.Ticks; if (runningSince != 0) runningSince = Stopwatch.GetTimestamp(); } }
        }

        /// <summary>A plain source: requested over HTTP to prove it is there, then played by the clock.</summary>
        public Uri Source
        {
            get { return source; }
            set { object s = Open(value != null, value, null); Start(s, () => Plain(s, () => new HttpClient().GetByteArrayAsync(value).Result)); }
        }

        public void SetSource(Stream stream)
        {
            object s = Open(true, null, null);
            Start(s, () => Plain(s, () => { var m = new MemoryStream(); stream.CopyTo(m); return m.ToArray(); }));
        }

        public void SetSource(MediaStreamSource mediaStreamSource)
        {
            object s = Open(true, null, mediaStreamSource);
            Start(s, mediaStreamSource.Open);
        }

        public void Play() { lock (gate) if (state == MediaElementState.Paused || state == MediaElementState.Stopped) SetState(MediaElementState.Playing); }
        public void Pause() { lock (gate) if (state == MediaElementState.Playing || state == MediaElementState.Buffering) SetState(MediaElementState.Paused); }

        public void Stop() { lock (gate) if (session != null) { SetState(MediaElementState.Stopped); clock = position = 0; } }

        internal override string Describe()
        {
            lock (gate)
            {
                string text = state.ToString();
                foreach (var t in Tracks)
                    text += " " + t.Description.Type.ToString().ToLowerInvariant() + " " + t.Samples + " samples " + t.Bytes + " bytes" + (t.Ended ? " (ended)" : "");
                if (VideoWidth > 0) text += " " + VideoWidth + "x" + VideoHeight;
                text += " at " + Position.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s";
                return error != null ? text + " failed: " + error : text;
            }
        }

        /// <summary>Closes what was open and, when a source is given, starts a new session for it.</summary>
        object Open(bool open, Uri uri, MediaStreamSource mediaStreamSource)
        {
            MediaStreamSource old;
            object s;
            lock (gate)
            {
                old = streamSource;
                s = session = open ? new object() : null;
                source = uri;
                streamSource = mediaStreamSource;
                if (mediaStreamSource != null) { mediaStreamSource.Element = this; mediaStreamSource.Session = s; }
                Tracks = new List<Track>();
                VideoWidth = VideoHeight = 0;
                clock = position = runningSince = 0;
                duration = TimeSpan.Zero;
                error = null;
                SetState(s == null ? MediaElementState.Closed : MediaElementState.Opening);
            }
            if (old != null) old.Close();
            return s;
        }

        /// <summary>Its page has been left: the media closes, as the phone closes it with the page.</summary>
        internal void Unload()
        {
            unloaded = true;
            Open(false, null, null);
        }

        /// <summary>Its page is shown again: it may play and raise its events again.</summary>
        internal void Reload() { unloaded = false; }

        void Start(object s, Action work)
        {
            if (s != null) new Thread(() => { try { work(); } catch (Exception e) { Failed(s, e.Message); } }) { IsBackground = true, Name = "Media" }.Start();
        }

        bool Live(object s) { return s != null && s == session; }

        long Clock() { return clock + (runningSince == 0 ? 0 : (Stopwatch.GetTimestamp() - runningSince) * 10000000 / Stopwatch.Frequency); }

        /// <summary>Called under gate: keeps the clock running only while Playing; CurrentStateChanged follows on the UI thread.</summary>
        void SetState(MediaElementState newState)
        {
            if (newState == state) return;
            clock = Clock();
            runningSince = newState == MediaElementState.Playing ? Stopwatch.GetTimestamp() : 0;
            state = newState;
            if (!unloaded) Deployment.Current.Dispatcher.BeginInvoke(() => { if (CurrentStateChanged != null) CurrentStateChanged(this, new RoutedEventArgs()); });
        }

        /// <summary>Reads a plain source, takes its length from an MP4's movie header, then plays it until that length.</summary>
        void Plain(object s, Func<byte[]> read)
        {
            byte[] data;
            try { data = read(); }
            catch (Exception e) { Failed(s, (e.InnerException ?? e).Message); return; }
            lock (gate)
            {
                if (!Live(s)) return;
                duration = Mp4Duration(data);
                if (state == MediaElementState.Opening) SetState(MediaElementState.Buffering);
            }
            // Playing follows once the page has seen Buffering, as on the phone.
            Deployment.Current.Dispatcher.BeginInvoke(() => { lock (gate) if (Live(s) && state == MediaElementState.Buffering) SetState(MediaElementState.Playing); });
            for (; Live(s); Thread.Sleep(20))
                lock (gate)
                    if (Live(s) && state == MediaElementState.Playing && duration > TimeSpan.Zero && Clock() >= duration.Ticks)
                    {
                        SetState(MediaElementState.Paused);
                        clock = duration.Ticks;
                    }
        }

        /// <summary>The length in an MP4's movie header (mvhd: version, flags, times, then time scale and duration), or zero.</summary>
        static TimeSpan Mp4Duration(byte[] b)
        {
            int i = 4;
            while (i + 36 <= b.Length && !(b[i] == 'm' && b[i + 1] == 'v' && b[i + 2] == 'h' && b[i + 3] == 'd')) i++;
            if (i + 36 > b.Length) return TimeSpan.Zero;
            bool v1 = b[i + 4] == 1;
            int p = i + (v1 ? 24 : 16);
            long scale = 0, length = 0;
            for (int k = 0; k < 4; k++) scale = scale << 8 | b[p + k];
            for (int k = 4; k < (v1 ? 12 : 8); k++) length = length << 8 | b[p + k];
            return scale > 0 ? TimeSpan.FromTicks(length * 10000000 / scale) : TimeSpan.Zero;
        }

        internal void Failed(object s, string description)
        {
            lock (gate) if (Live(s)) { error = description; SetState(MediaElementState.Closed); session = null; }
        }

        internal void Opened(object s, IDictionary<MediaSourceAttributesKeys, string> attributes, List<MediaStreamDescription> streams)
        {
            var tracks = streams.Select(d => new Track { Description = d }).ToList();
            MediaStreamSource src;
            lock (gate)
            {
                if (!Live(s)) return;
                Tracks = tracks;
                string value;
                if (attributes.TryGetValue(MediaSourceAttributesKeys.Duration, out value)) duration = TimeSpan.FromTicks(long.Parse(value));
                var video = streams.FirstOrDefault(d => d.Type == MediaStreamType.Video);
                if (video != null && video.MediaAttributes.TryGetValue(MediaStreamAttributeKeys.Width, out value)) VideoWidth = int.Parse(value);
                if (video != null && video.MediaAttributes.TryGetValue(MediaStreamAttributeKeys.Height, out value)) VideoHeight = int.Parse(value);
                if (state == MediaElementState.Opening) SetState(MediaElementState.Playing);
                src = streamSource;
            }
            Start(s, () => Render(s, src, tracks));
        }

        internal void Progress(object s, double progress)
        {
            lock (gate)
                if (Live(s) && progress < 1 && state == MediaElementState.Playing) SetState(MediaElementState.Buffering);
        }

        internal void SampleReported(object s, MediaStreamSample sample)
        {
            Track t;
            lock (gate)
            {
                if (!Live(s)) return;
                t = Tracks.FirstOrDefault(x => x.Description == sample.Description);
                if (state == MediaElementState.Buffering) SetState(MediaElementState.Playing);
            }
            if (t != null) t.Reported.Add(sample);
        }

        /// <summary>
        /// The renderer: asks the source for the next sample of each stream that has none waiting, one request at a
        /// time, and plays the earliest waiting sample when the clock reaches its timestamp.
        /// </summary>
        void Render(object s, MediaStreamSource src, List<Track> tracks)
        {
            var waiting = new Dictionary<Track, MediaStreamSample>();
            while (Live(s))
            {
                if (state != MediaElementState.Playing && state != MediaElementState.Buffering) { Thread.Sleep(20); continue; }
                foreach (var t in tracks.Where(x => !x.Ended && !waiting.ContainsKey(x)))
                {
                    src.Request(t.Description.Type);
                    MediaStreamSample reported;
                    while (!t.Reported.TryTake(out reported, 50))
                        if (!Live(s)) return;
                    waiting[t] = reported;
                }
                var next = waiting.OrderBy(w => w.Value.Stream == null ? long.MinValue : w.Value.Timestamp).FirstOrDefault();
                if (next.Key == null) return;
                while (next.Value.Stream != null && Live(s))
                {
                    long wait;
                    lock (gate) wait = next.Value.Timestamp - Clock();
                    if (wait <= 0) break;
                    Thread.Sleep((int)Math.Min(20, wait / 10000 + 1));
                }
                waiting.Remove(next.Key);
                lock (gate)
                {
                    if (!Live(s)) return;
                    Track t = next.Key;
                    if (next.Value.Stream == null) t.Ended = true;
                    else
                    {
                        if (t.Samples++ == 0) t.First = next.Value.Timestamp;
                        t.Bytes += next.Value.Count;
                        t.Last = next.Value.Timestamp;
                        position = Math.Max(position, t.Last);
                    }
                    if (tracks.All(x => x.Ended)) SetState(MediaElementState.Paused);
                }
            }
        }
    }
}
