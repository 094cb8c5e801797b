using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Threading;

using Eldelin;

namespace Base
{
    /// <summary>
    /// A named thread that runs posted work in order, with a SynchronizationContext of its own.
    /// </summary>
    public class SynchronizationContextThread
    {
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private readonly Thread _thread;

        public SynchronizationContext Context { get; }

        public SynchronizationContextThread(string name)
        {
            Context = new PostingContext(this);
            _thread = new Thread(Run) { Name = name, IsBackground = true };
        }

        public void Post(Action a)
        {
            _queue.Add(a);
        }

        public void Start()
        {
            _thread.Start();
        }

        /// <summary>
        /// Runs the posted work on the calling thread, for as long as the program lives.
        /// </summary>
        public void Run()
        {
            SynchronizationContext.SetSynchronizationContext(Context);
            foreach (var a in _queue.GetConsumingEnumerable())
            {
                try
                {
                    a();
                }
                catch (Exception e)
                {
                    Log.WriteException(_thread.Name, e);
                }
            }
        }

        private class PostingContext : SynchronizationContext
        {
            private readonly SynchronizationContextThread _owner;

            public PostingContext(SynchronizationContextThread owner)
            {
                _owner = owner;
            }

            public override void Post(SendOrPostCallback d, object state)
            {
                _owner.Post(() => d(state));
            }
        }
    }

    /// <summary>
    /// Posts work back to the thread that asked for Current.
    /// </summary>
    public class CallingThread
    {
        private readonly SynchronizationContext _context;

        private CallingThread(SynchronizationContext context)
        {
            _context = context;
        }

        public static CallingThread Current => new CallingThread(SynchronizationContext.Current ?? new SynchronizationContext());

        /// <summary>
        /// cb_error, when given, takes what cb throws; cb_done runs after cb.
        /// </summary>
        public void Post(Action cb, Action<Exception> cb_error = null, Action cb_done = null)
        {
            _context.Post(_ =>
            {
                try
                {
                    cb();
                }
                catch (Exception e) when (cb_error != null)
                {
                    cb_error(e);
                }
                cb_done?.Invoke();
            }, null);
        }
    }

    public class NetworkReachability
    {
        public static readonly NetworkReachability Instance = new NetworkReachability();

        /// <summary>
        /// Raised when the machine's network addresses change.
        /// </summary>
        public event Action<NetworkReachability> ReachabilityChanged;

        private NetworkReachability()
        {
            NetworkChange.NetworkAddressChanged += (s, e) => ReachabilityChanged?.Invoke(this);
        }
    }

    public class SystemNotification
    {
        private const int PERIOD_MS = 10000;

        public static readonly SystemNotification Instance = new SystemNotification();

        /// <summary>
        /// Raised after the machine wakes from sleep.
        /// </summary>
        public event Action DidWake;

        private DateTime _last = DateTime.UtcNow;
        private readonly Timer _timer;

        /// <summary>
        /// The timer's clock stops while the machine sleeps and the wall clock does not, so a tick
        /// that finds the wall clock far past its period has just woken.
        /// </summary>
        private SystemNotification()
        {
            _timer = new Timer(_ =>
            {
                var now = DateTime.UtcNow;
                if ((now - _last).TotalMilliseconds > 3 * PERIOD_MS)
                    DidWake?.Invoke();
                _last = now;
            }, null, PERIOD_MS, PERIOD_MS);
        }
    }
}

namespace Client.Core
{
    public static class ApplicationHelper
    {
        /// <summary>
        /// Runs work on the main thread.
        /// </summary>
        public static Action<Action> MainThreadPoster { get; private set; }

        public static void InstallMainThreadPoster(Action<Action> poster)
        {
            MainThreadPoster = poster;
        }
    }
}
