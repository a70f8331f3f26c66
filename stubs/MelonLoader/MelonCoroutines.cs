// Stand-in for MelonLoader's MelonCoroutines: runs coroutines on the host's frames. A yielded null
// waits one frame, a WaitForSeconds waits that much game time (the sum of Time.deltaTime).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MelonLoader
{
    public static class MelonCoroutines
    {
        private sealed class Routine
        {
            public IEnumerator Enumerator;
            public float ResumeAt;
        }

        // Start may be called from any thread; the routines begin on the next frame.
        private static readonly List<IEnumerator> Starting = new List<IEnumerator>();
        private static readonly List<Routine> Running = new List<Routine>();
        private static float gameTime;

        public static object Start(IEnumerator routine)
        {
            lock (Starting) Starting.Add(routine);
            return routine;
        }

        /// <summary>
        /// Called by the host once a frame, after Time.deltaTime is set.
        /// </summary>
        public static void Process()
        {
            gameTime += Time.deltaTime;
            lock (Starting)
            {
                foreach (IEnumerator enumerator in Starting) Running.Add(new Routine { Enumerator = enumerator, ResumeAt = gameTime });
                Starting.Clear();
            }

            foreach (Routine routine in Running.ToArray())
            {
                if (gameTime < routine.ResumeAt) continue;

                bool running;
                try
                {
                    running = routine.Enumerator.MoveNext();
                }
                catch (Exception ex)
                {
                    MelonLogger.Error("Coroutine failed: " + ex);
                    running = false;
                }

                if (!running)
                {
                    Running.Remove(routine);
                    continue;
                }

                WaitForSeconds wait = routine.Enumerator.Current as WaitForSeconds;
                routine.ResumeAt = wait != null ? gameTime + wait.Seconds : gameTime;
            }
        }
    }
}
