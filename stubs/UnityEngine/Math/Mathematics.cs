// Stand-in for the Unity engine (headless): Unity.Mathematics helpers.
using System;

#pragma warning disable CS8981

namespace Unity.Mathematics
{
    public static class math
    {
        public static int max(int x, int y) { return x > y ? x : y; }
    }
}
