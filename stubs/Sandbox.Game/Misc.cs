// Stands in for the game's core types: MySandboxGame (the game thread's invoke queue), its
// config, the file system paths, string ids, the game log, object pools and notifications.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Sandbox.Engine.Utils;
using VRage.Utils;

namespace Sandbox
{
    /// <summary>The running game. The game program creates it, sets Static and calls RunQueued on its game thread.</summary>
    public class MySandboxGame
    {
        readonly ConcurrentQueue<Action> m_invokes = new ConcurrentQueue<Action>();

        public static MySandboxGame Static { get; set; }

        /// <summary>True once the game has finished starting (the program sets it).</summary>
        public static bool IsGameReady { get; set; }

        public static MyConfig Config { get; } = new MyConfig();

        /// <summary>Raised by ExitThreadSafe on the calling thread; the game program closes its window.</summary>
        public static event Action ExitRequested;

        /// <summary>Asks the game to close; callable from any thread.</summary>
        public static void ExitThreadSafe()
        {
            ExitRequested?.Invoke();
        }

        /// <summary>
        /// Queues the action for the game thread. The stand-in runs every queued action on the next
        /// RunQueued; the frame arguments are accepted as the game's callers pass them.
        /// </summary>
        public void Invoke(Action action, string invokerName, int frame = -1, int delayFrames = 0)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));
            m_invokes.Enqueue(action);
        }

        /// <summary>Runs the queued actions in order; the game program calls it on its game thread each update.</summary>
        public void RunQueued()
        {
            while (m_invokes.TryDequeue(out Action action))
            {
                try
                {
                    action();
                }
                catch (Exception exception)
                {
                    MyLog.Default.WriteLine("Invoked action failed: " + exception);
                }
            }
        }
    }
}

namespace Sandbox.Engine.Utils
{
    /// <summary>The game's user settings that the GUI reads.</summary>
    public class MyConfig
    {
        public float UIOpacity { get; } = 1f;
        public float UIBkOpacity { get; } = 0.8f;

        /// <summary>The player's field of view in radians.</summary>
        public float FieldOfView { get; } = VRageMath.MathHelper.ToRadians(70f);
    }
}

namespace Sandbox.Game
{
    public static class MyVisualScriptLogicProvider
    {
        /// <summary>Raised for every notification: text, time shown in ms, font. The game program shows it.</summary>
        public static event Action<string, int, string> NotificationShown;

        public static void ShowNotification(string message, int disappearTimeMs = 2000, string font = "White", long playerId = 0)
        {
            MyLog.Default.WriteLine("Notification: " + message);
            NotificationShown?.Invoke(message, disappearTimeMs, font);
        }
    }
}

namespace VRage.FileSystem
{
    public static class MyFileSystem
    {
        /// <summary>The folder holding the game's Shaders folder (the game program sets it to Content).</summary>
        public static string ShadersBasePath { get; set; }
    }
}

namespace VRage.Utils
{
    /// <summary>An interned string: the same text always gets the same Id; Id 0 is the empty string.</summary>
    public struct MyStringId
    {
        static readonly object s_lock = new object();
        static readonly Dictionary<string, int> s_ids = new Dictionary<string, int> { { "", 0 } };
        static readonly List<string> s_strings = new List<string> { "" };

        public static readonly MyStringId NullOrEmpty = new MyStringId(0);

        public readonly int Id;

        MyStringId(int id)
        {
            Id = id;
        }

        public string String
        {
            get
            {
                lock (s_lock)
                    return s_strings[Id];
            }
        }

        public static MyStringId GetOrCompute(string text)
        {
            if (string.IsNullOrEmpty(text))
                return NullOrEmpty;
            lock (s_lock)
            {
                if (!s_ids.TryGetValue(text, out int id))
                {
                    id = s_strings.Count;
                    s_strings.Add(text);
                    s_ids.Add(text, id);
                }
                return new MyStringId(id);
            }
        }

        public static bool operator ==(MyStringId a, MyStringId b) => a.Id == b.Id;
        public static bool operator !=(MyStringId a, MyStringId b) => a.Id != b.Id;

        public override bool Equals(object obj) => obj is MyStringId other && Id == other.Id;
        public override int GetHashCode() => Id;
        public override string ToString() => String;
    }

    /// <summary>The game's log: each line goes to Sink as "GAME text".</summary>
    public class MyLog
    {
        public static MyLog Default { get; } = new MyLog();

        /// <summary>Where the lines go; Console.WriteLine until the game program sets it.</summary>
        public Action<string> Sink = Console.WriteLine;

        public void WriteLine(string message)
        {
            (Sink ?? Console.WriteLine)("GAME " + message);
        }
    }
}

namespace VRage.Generics
{
    /// <summary>A pool of live objects; Active lists them in the order they were allocated.</summary>
    public class MyRuntimeObjectsPool<T> where T : class
    {
        public List<T> Active { get; } = new List<T>();

        public T Allocate(T item)
        {
            Active.Add(item);
            return item;
        }
    }
}
