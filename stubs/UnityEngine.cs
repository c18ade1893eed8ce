// Stand-in for the Unity engine: MonoBehaviour coroutines, WaitForSeconds, Debug and HideInInspector as src/ uses them.
// Engine plays the player loop for the host's part (the start or a test): Engine.Frame(seconds) runs one frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            Engine.Step(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine coroutine)
        {
            coroutine.stopped = true;
        }
    }

    public class Coroutine
    {
        internal readonly IEnumerator routine;
        internal double resumeAt;
        internal bool stopped;

        internal Coroutine(IEnumerator routine)
        {
            this.routine = routine;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class HideInInspectorAttribute : Attribute
    {
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine("Error: " + message);
        }
    }

    public static class Engine
    {
        private static readonly List<Coroutine> _waiting = new List<Coroutine>();
        private static double _time;

        // One frame that lasts the given seconds: resumes the routines that yielded null or whose wait is over.
        public static void Frame(float seconds)
        {
            _time += seconds;
            foreach(Coroutine coroutine in _waiting.ToArray())
            {
                if(coroutine.resumeAt > _time)
                    continue;

                _waiting.Remove(coroutine);
                Step(coroutine);
            }
        }

        // Drops every waiting routine and starts the clock again (a test starts on an empty engine).
        public static void Reset()
        {
            _waiting.Clear();
            _time = 0;
        }

        // Runs the action on the next frame: how the store stand-ins answer later.
        internal static void Later(Action action)
        {
            new MonoBehaviour().StartCoroutine(NextFrame(action));
        }

        internal static void Step(Coroutine coroutine)
        {
            if(coroutine.stopped || !coroutine.routine.MoveNext() || coroutine.stopped)
                return;

            WaitForSeconds wait = coroutine.routine.Current as WaitForSeconds;
            coroutine.resumeAt = _time + (wait == null ? 0 : wait.seconds);
            _waiting.Add(coroutine);
        }

        private static IEnumerator NextFrame(Action action)
        {
            yield return null;
            action();
        }
    }
}
