// Stand-in for the Unity engine: the player loop (FrameLoop.Run), Time, coroutines, Application,
// Debug and Screen, written for this project; not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // The engine's main loop (stand-in only). Run it on the thread that is to be the main thread.
    public static class FrameLoop
    {
        const float TargetFrameRate = 60f;
        static readonly List<Behaviour> Behaviours = new List<Behaviour>();
        static readonly List<Object> PendingDestroy = new List<Object>();
        static float s_fixedAccumulator;
        internal static bool InEndOfFrame;


        // Locked: a plug-in loader may add behaviours from the thread that started the loop.
        internal static void Register(Behaviour b) { lock (Behaviours) Behaviours.Add(b); }
        internal static void QueueDestroy(Object obj) { lock (PendingDestroy) PendingDestroy.Add(obj); }

        // Runs frames on the calling thread until stop is cancelled, about 60 a second (it sleeps
        // to the next 1/60 s).
        public static void Run(CancellationToken stop)
        {
            var clock = Stopwatch.StartNew();
            double frameLength = 1.0 / TargetFrameRate, last = 0, next = frameLength;
            while (!stop.IsCancellationRequested)
            {
                double now = clock.Elapsed.TotalSeconds;
                double dt = Time.frameCount == 0 ? frameLength : now - last;
                last = now;
                try { Frame((float)dt); }
                catch (Exception e) { Debug.LogException(e); }   // the loop goes on
                now = clock.Elapsed.TotalSeconds;
                if (now - next > 0.25) next = now;   // far behind: do not race to catch up
                if (next > now) stop.WaitHandle.WaitOne(TimeSpan.FromSeconds(next - now));
                next += frameLength;
            }
        }

        static void Frame(float realDt)
        {
            // 1. Input queued during the last frame becomes this frame's state.
            InputSystem.InputSystem.ApplyQueuedEvents();

            // 2. Time.
            Time.frameCount++;
            Time.unscaledDeltaTime = realDt;
            Time.unscaledTime += realDt;
            Time.deltaTime = Math.Min(realDt, Time.maximumDeltaTime) * Time.timeScale;
            Time.time += Time.deltaTime;

            // 3. Start, once, for behaviours that are active and enabled and have not started.
            foreach (var b in Snapshot())
                if (!b.m_started && b.isActiveAndEnabled)
                {
                    b.m_started = true;
                    Lifecycle.Call(b, Lifecycle.Of(b.GetType()).Start);
                }

            // 4. Fixed steps due (50 a second of game time).
            s_fixedAccumulator += Time.deltaTime;
            for (int steps = 0; s_fixedAccumulator >= Time.fixedDeltaTime && steps < 200; steps++)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedStep = true;
                try { Each(m => m.FixedUpdate); }
                finally { Time.inFixedStep = false; }
            }

            // 5. Update, then coroutines that are due, then LateUpdate.
            Each(m => m.Update);
            Coroutines.ResumeAfterUpdate();
            Each(m => m.LateUpdate);

            // 6. End of frame: WaitForEndOfFrame coroutines, pending Destroy()s, a pending scene load.
            InEndOfFrame = true;
            try { Coroutines.ResumeEndOfFrame(); }
            finally { InEndOfFrame = false; }
            RunPendingDestroys();
            SceneManager.RunPendingLoad();
            lock (Behaviours) Behaviours.RemoveAll(b => b.m_destroyed);
        }

        static Behaviour[] Snapshot() { lock (Behaviours) return Behaviours.ToArray(); }

        static void Each(Func<Lifecycle.Messages, MethodInfo> pick)
        {
            foreach (var b in Snapshot())
            {
                if (!b.m_started || !b.isActiveAndEnabled) continue;
                var m = pick(Lifecycle.Of(b.GetType()));
                if (m != null) Lifecycle.Call(b, m);
            }
        }

        static void RunPendingDestroys()
        {
            Object[] due;
            lock (PendingDestroy) { due = PendingDestroy.ToArray(); PendingDestroy.Clear(); }
            foreach (var o in due) Lifecycle.DestroyNow(o);
        }
    }

    public static class Time
    {
        static float s_timeScale = 1f;
        internal static bool inFixedStep;
        internal static float maximumDeltaTime = 1f / 3f;
        static float s_time, s_deltaTime;

        // Inside FixedUpdate, time and deltaTime are the fixed step's, as in Unity.
        public static float time { get => inFixedStep ? fixedTime : s_time; internal set => s_time = value; }
        public static float deltaTime { get => inFixedStep ? fixedDeltaTime : s_deltaTime; internal set => s_deltaTime = value; }
        public static float fixedDeltaTime { get; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float timeScale
        {
            get => s_timeScale;
            set
            {
                if (value < 0f || float.IsNaN(value)) throw new ArgumentException("Time.timeScale must be >= 0.");
                s_timeScale = value;
            }
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal bool endOfFrame;    // waits for the end of a frame, else for the next frame
        internal int frame;          // next frame: the frame it yielded in; end of frame: the frame to resume in
        internal Coroutine() { }
    }

    internal static class Coroutines
    {
        static readonly List<Coroutine> Running = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            Running.Add(c);
            Step(c);   // runs at once to its first yield, as in Unity
            return c;
        }

        // Moves the coroutine on to its next yield (WaitForEndOfFrame: resumed at the end of a
        // frame; null and anything else: in the next frame), or to its end.
        static void Step(Coroutine c)
        {
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); c.done = true; return; }
            if (!more) { c.done = true; return; }
            c.endOfFrame = c.routine.Current is WaitForEndOfFrame;
            c.frame = c.endOfFrame && FrameLoop.InEndOfFrame ? Time.frameCount + 1 : Time.frameCount;
        }

        static bool OwnerGone(Coroutine c) => c.owner == null || !c.owner.gameObject.activeInHierarchy;

        internal static void ResumeAfterUpdate()
        {
            foreach (var c in Running.ToArray())
            {
                if (c.done) continue;
                if (OwnerGone(c)) { c.done = true; continue; }
                if (!c.endOfFrame && Time.frameCount > c.frame) Step(c);
            }
            Running.RemoveAll(c => c.done);
        }

        internal static void ResumeEndOfFrame()
        {
            foreach (var c in Running.ToArray())
            {
                if (c.done || !c.endOfFrame || c.frame > Time.frameCount) continue;
                if (OwnerGone(c)) { c.done = true; continue; }
                Step(c);
            }
            Running.RemoveAll(c => c.done);
        }
    }

    public enum LogType { Error, Warning, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool isFocused => true;

        // Returns whether someone handled the message.
        internal static bool Raise(string condition, string stackTrace, LogType type)
        {
            var handler = logMessageReceived;
            if (handler == null) return false;
            try { handler(condition, stackTrace, type); } catch (Exception) { }
            return true;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Write(message?.ToString() ?? "Null", "", LogType.Warning);
        public static void LogError(object message) => Write(message?.ToString() ?? "Null", "", LogType.Error);
        public static void LogException(Exception exception) =>
            Write($"{exception.GetType().Name}: {exception.Message}", exception.StackTrace ?? "", LogType.Exception);

        // Like the player log: the message goes to the log handlers (logMessageReceived); with
        // none attached it is written to stderr.
        static void Write(string text, string stack, LogType type)
        {
            if (Application.Raise(text, stack, type)) return;
            Console.Error.WriteLine(stack.Length > 0 ? $"[{type}] {text}\n{stack}" : $"[{type}] {text}");
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }
}
