// Stand-in for the Unity engine: Random (plain math, written from the game's callers).
using System;

namespace UnityEngine
{
    public static class Random
    {
        private const int DefaultSeed = 12345;
        /// <summary>
        /// The generator starts from a fixed seed, so each run yields the same sequence until
        /// InitState is called. Unity instead seeds its generator from an arbitrary value, such as
        /// the clock, at startup.
        /// </summary>
        private static System.Random s_Rng = new System.Random(DefaultSeed);

        public static void InitState(int seed) { s_Rng = new System.Random(seed); }

        // Uniform in [0, 1], both ends inclusive.
        private static float Next01() => (float)(s_Rng.Next() / (double)(int.MaxValue - 1));

        public static float value => Next01();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * Next01();

        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return (int)(minInclusive + (long)(s_Rng.NextDouble() * ((long)maxExclusive - minInclusive)));
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    float sqr = p.sqrMagnitude;
                    if (sqr > 1e-6f && sqr <= 1f) return p / (float)Math.Sqrt(sqr);
                }
            }
        }

        public static Quaternion rotationUniform
        {
            get
            {
                // Shoemake's uniform random rotation.
                double u1 = s_Rng.NextDouble(), u2 = s_Rng.NextDouble(), u3 = s_Rng.NextDouble();
                double a = Math.Sqrt(1.0 - u1), b = Math.Sqrt(u1);
                double t2 = 2.0 * Math.PI * u2, t3 = 2.0 * Math.PI * u3;
                return Quaternion.Normalize(new Quaternion(
                    (float)(a * Math.Sin(t2)), (float)(a * Math.Cos(t2)),
                    (float)(b * Math.Sin(t3)), (float)(b * Math.Cos(t3))));
            }
        }
    }
}
