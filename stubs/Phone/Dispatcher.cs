// Stand-in for Silverlight's System.Windows.Threading (Dispatcher, DispatcherTimer) and Deployment:
// one UI thread, started on first use, runs every queued action and timer tick.
using System.Collections.Concurrent;
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherOperation { }

    public class Dispatcher
    {
        internal static readonly Dispatcher UI = new Dispatcher();
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;
        private int _pending;

        private Dispatcher()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "UI" };
            _thread.Start();
        }

        public bool CheckAccess() { return Thread.CurrentThread == _thread; }

        public DispatcherOperation BeginInvoke(Action a)
        {
            Interlocked.Increment(ref _pending);
            _queue.Add(a);
            return new DispatcherOperation();
        }

        /// <summary>Runs the action on the UI thread and waits for it (host and tests).</summary>
        internal void Invoke(Action a)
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

        internal bool IsIdle { get { return Volatile.Read(ref _pending) == 0; } }

        private void Loop()
        {
            foreach (var a in _queue.GetConsumingEnumerable())
            {
                try { a(); }
                catch (Exception e) { Application.RaiseUnhandledException(e); }
                finally { Interlocked.Decrement(ref _pending); }
            }
        }
    }

    public class DispatcherTimer
    {
        private Timer _timer;
        private int _queued;
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get { return _timer != null; } }
        public event EventHandler Tick;

        public void Start()
        {
            if (_timer != null) return;
            long ms = Math.Max(1, (long)Interval.TotalMilliseconds);
            _timer = new Timer(_ => Post(), null, ms, ms);
        }

        public void Stop()
        {
            var t = _timer;
            _timer = null;
            if (t != null) t.Dispose();
        }

        private void Post()
        {
            if (Interlocked.Exchange(ref _queued, 1) == 1) return;
            Dispatcher.UI.BeginInvoke(() =>
            {
                _queued = 0;
                if (_timer != null && Tick != null) Tick(this, EventArgs.Empty);
            });
        }
    }
}

namespace System.Windows
{
    public class Deployment
    {
        private static readonly Deployment _current = new Deployment();
        public static Deployment Current { get { return _current; } }
        public Threading.Dispatcher Dispatcher { get { return Threading.Dispatcher.UI; } }
    }
}
