/*
 * Stand-in for the Unity engine, which is not rebuilt here: a component the plug-in adds gets its
 * private Update called once per frame, and the host's part runs the frames.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
    }

    public class MonoBehaviour
    {
        private static readonly List<MonoBehaviour> Attached = new();

        public MonoBehaviour(IntPtr pointer)
        {
        }

        /// <summary>One frame: each added component's Update, in the order they were added.</summary>
        public static void RunFrame()
        {
            foreach (MonoBehaviour component in Attached.ToArray())
                component.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(component, null);
        }

        internal static void Attach(MonoBehaviour component) => Attached.Add(component);
    }
}
