// Stand-in for the engine (UnityEngine): the game clock and positions. Frames move the clock; here
// the example or a test sets it.
using System;

namespace UnityEngine
{
    public static class Time
    {
        public static float time;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static float Distance(Vector3 a, Vector3 b) =>
            MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }
}
