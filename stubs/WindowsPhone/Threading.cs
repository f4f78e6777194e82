// Stand-in for System.Windows.Threading on the phone: one UI thread with a queue, and its timer.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherOperation { }

    public class Dispatcher
    {
        readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();
        readonly Thread thread;

        public Dispatcher()
        {
            thread = new Thread(Run) { IsBackground = true, Name = "UI" };
            thread.Start();
        }

        public bool CheckAccess() { return Thread.CurrentThread == thread; }

        public DispatcherOperation BeginInvoke(Action a)
        {
            queue.Add(a);
            return new DispatcherOperation();
        }

        /// <summary>Runs the action on the UI thread and waits for it (the host's way in).</summary>
        public void Invoke(Action a)
        {
            if (CheckAccess()) { a(); return; }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                BeginInvoke(() => { try { a(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null) throw error;
        }

        void Run()
        {
            foreach (var a in queue.GetConsumingEnumerable())
            {
                try { a(); }
                catch (Exception e)
                {
                    if (e is Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
                    Application.RaiseUnhandled(e);
                }
            }
        }
    }

    public class DispatcherTimer
    {
        Timer timer;
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;

        public void Start()
        {
            if (timer != null) return;
            var ui = Deployment.Current.Dispatcher;
            long ms = Math.Max(1, (long)Interval.TotalMilliseconds);
            timer = new Timer(_ => ui.BeginInvoke(() => { if (timer != null && Tick != null) Tick(this, EventArgs.Empty); }), null, ms, ms);
        }

        public void Stop()
        {
            if (timer != null) timer.Dispose();
            timer = null;
        }
    }
}
