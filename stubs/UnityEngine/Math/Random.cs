// Stand-in for the Unity engine (headless): seedable random numbers.
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static readonly object sync = new object();
        private static uint s0, s1, s2, s3;
        private static int currentSeed;

        static Random()
        {
            InitState(Environment.TickCount);
        }

        public static int seed
        {
            get { lock (sync) { return currentSeed; } }
            set { InitState(value); }
        }

        /// <summary>
        /// A given seed yields a sequence of its own in this stub, not the sequence Unity produces
        /// for that seed.
        /// </summary>
        public static void InitState(int seed)
        {
            lock (sync)
            {
                currentSeed = seed;
                // Expand the seed into four well-mixed words.
                uint v = (uint)seed;
                s0 = Mix(ref v);
                s1 = Mix(ref v);
                s2 = Mix(ref v);
                s3 = Mix(ref v);
                if ((s0 | s1 | s2 | s3) == 0u)
                {
                    s3 = 1u;
                }
            }
        }

        private static uint Mix(ref uint v)
        {
            v += 0x9E3779B9u;
            uint z = v;
            z = (z ^ (z >> 16)) * 0x85EBCA6Bu;
            z = (z ^ (z >> 13)) * 0xC2B2AE35u;
            return z ^ (z >> 16);
        }

        // xorshift128: returns the next 32-bit word.
        private static uint NextUInt()
        {
            lock (sync)
            {
                uint t = s0 ^ (s0 << 11);
                s0 = s1;
                s1 = s2;
                s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        public static float value
        {
            get { return (NextUInt() & 0x7FFFFFu) / 8388607f; }
        }

        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = value;
            return minInclusive + (maxInclusive - minInclusive) * t;
        }

        public static int Range(int minInclusive, int maxExclusive)
        {
            long span = (long)maxExclusive - minInclusive;
            if (span == 0)
            {
                return minInclusive;
            }
            if (span > 0)
            {
                return (int)(minInclusive + (long)(NextUInt() % (ulong)span));
            }
            return (int)(minInclusive - (long)(NextUInt() % (ulong)(-span)));
        }

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    Vector3 p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f)
                    {
                        return p;
                    }
                }
            }
        }
    }
}
