using System;
using System.Linq;
using UnityEngine;
using Xunit;

// The engine stand-in is one static player, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lab.Tests
{
    /// <summary>
    /// Starts a scene as the start does (example's scene registration) and finds objects by name.
    /// </summary>
    internal static class Lab
    {
        private static bool registered;

        public static void Load(string scene)
        {
            EngineHost.Reset();
            if (!registered)
            {
                Example.Scenes.Register();
                registered = true;
            }
            EngineHost.LoadScene(scene);
            EngineHost.Step();
        }

        public static GameObject Find(string name)
        {
            GameObject[] named = Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == name).ToArray();
            Assert.True(named.Length > 0, "no object named " + name);
            return named.FirstOrDefault(g => g.activeInHierarchy) ?? named[0];
        }

        public static T Get<T>(string name) => Find(name).GetComponent<T>();

        public static void Click(string name)
        {
            EngineHost.Click(Find(name));
            EngineHost.Step();
        }

        public static void Press(string name)
        {
            EngineHost.Press(Find(name));
            EngineHost.Step();
        }

        public static void Scroll(float value, int frames = 1)
        {
            EngineHost.HoldAxis("Mouse ScrollWheel", value, frames);
            EngineHost.Step(frames);
        }

        /// <summary>
        /// Runs frames until the condition holds, for work that finishes on another thread.
        /// </summary>
        public static void StepUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.Now < end)
            {
                EngineHost.Step();
                System.Threading.Thread.Sleep(5);
            }
        }
    }
}
