// Stands in for Android.OS and Android.Util: the UI thread (Looper with its message queue, Handler), Build, Bundle, logging, typed values.
using Java.Lang;

namespace Android.OS
{
    // One thread with a queue of timed messages. The host prepares the main looper on its UI thread and calls Loop;
    // if nobody did, the first use of MainLooper starts one on a background thread.
    public sealed class Looper : Java.Lang.Object
    {
        static readonly object gate = new();
        static Looper main;
        [ThreadStatic] static Looper mine;
        readonly List<(long due, long seq, Action action)> queue = new();
        long seq;
        bool quit;
        int running;
        Looper(System.Threading.Thread thread) { Thread = thread; }

        public System.Threading.Thread Thread { get; }
        public bool IsCurrentThread => System.Threading.Thread.CurrentThread == Thread;
        public static Looper MyLooper() => mine;
        /// <summary>
        /// A second call keeps the existing looper, where Android throws a RuntimeException.
        /// </summary>
        public static void Prepare() { mine ??= new Looper(System.Threading.Thread.CurrentThread); }
        /// <summary>
        /// Calling it again replaces the main looper, where Android throws IllegalStateException.
        /// </summary>
        public static void PrepareMainLooper() { Prepare(); lock (gate) main = mine; }
        public static Looper MainLooper
        {
            get
            {
                lock (gate)
                {
                    if (main != null) return main;
                    Looper l = null;
                    var t = new System.Threading.Thread(() => { mine = l; l.Run(); }) { IsBackground = true, Name = "main" };
                    main = l = new Looper(t);
                    t.Start();
                    return main;
                }
            }
        }
        public static void Loop() => mine.Run();
        public void Quit() { lock (queue) { quit = true; Monitor.PulseAll(queue); } }

        // True when no message is being handled and none is due within the next ms milliseconds.
        internal bool Idle(long ms) { lock (queue) return running == 0 && (queue.Count == 0 || queue[0].due > Environment.TickCount64 + ms); }

        internal void Post(Action action, long delayMillis)
        {
            lock (queue)
            {
                var m = (Environment.TickCount64 + System.Math.Max(0, delayMillis), seq++, action);
                int i = queue.FindIndex(q => q.due > m.Item1);
                queue.Insert(i < 0 ? queue.Count : i, m);
                Monitor.PulseAll(queue);
            }
        }

        void Run()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperContext(this));
            while (true)
            {
                Action a;
                lock (queue)
                {
                    while (true)
                    {
                        if (quit) return;
                        long wait = queue.Count == 0 ? -1 : queue[0].due - Environment.TickCount64;
                        if (wait <= 0 && queue.Count > 0) break;
                        Monitor.Wait(queue, (int)System.Math.Min(wait, int.MaxValue));
                    }
                    a = queue[0].action; queue.RemoveAt(0); running++;
                }
                try { a(); } finally { lock (queue) running--; }
            }
        }

        // Lets `await` in UI code come back to the UI thread, as on Android.
        sealed class LooperContext : SynchronizationContext
        {
            readonly Looper looper;
            public LooperContext(Looper looper) { this.looper = looper; }
            public override void Post(SendOrPostCallback d, object state) => looper.Post(() => d(state), 0);
            public override void Send(SendOrPostCallback d, object state)
            {
                if (looper.IsCurrentThread) { d(state); return; }
                using var done = new ManualResetEventSlim();
                looper.Post(() => { try { d(state); } finally { done.Set(); } }, 0);
                done.Wait();
            }
            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;
        /// <summary>
        /// Without a looper on this thread it falls back to the main looper, whereas Android's
        /// parameterless Handler throws.
        /// </summary>
        public Handler() : this(Looper.MyLooper() ?? Looper.MainLooper) { }
        public Handler(Looper looper) { this.looper = looper; }
        public Looper Looper => looper;
        /// <summary>
        /// Both posts return true even after Quit, where Android returns false once the looper is
        /// quitting.
        /// </summary>
        public bool Post(Action action) { looper.Post(action, 0); return true; }
        public bool PostDelayed(Action action, long delayMillis) { looper.Post(action, delayMillis); return true; }
    }

    public interface IBinder { }
    internal sealed class Binder : Java.Lang.Object, IBinder { internal static readonly Binder Token = new(); }

    public enum BuildVersionCodes { Tiramisu = 33 }

    public class Build : Java.Lang.Object
    {
        public class VERSION : Java.Lang.Object
        {
            /// <summary>
            /// A fixed level, not the device's.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }

    public sealed class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> map = new();
        public Bundle() { }
        public bool GetBoolean(string key) => map.TryGetValue(key, out var v) && v is bool b && b;
        public void PutBoolean(string key, bool value) => map[key] = value;
    }
}

namespace Android.Util
{
    public sealed class Log : Java.Lang.Object
    {
        public static int Debug(string tag, string msg) { Console.Error.WriteLine("D/" + tag + ": " + msg); return msg?.Length ?? 0; }
    }

    public class TypedValue : Java.Lang.Object
    {
        public const int TypeNull = 0, TypeReference = 1, TypeString = 3, TypeIntColorArgb8 = 0x1c;
        public TypedValue() { }
        public int Type { get; set; }
        public int Data { get; set; }
        public ICharSequence String { get; set; }
        public int ResourceId { get; set; }
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        /// <summary>
        /// Fixed defaults, not read from a display.
        /// </summary>
        public float Density { get; set; } = 2.625f;
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 2340;
    }
}
