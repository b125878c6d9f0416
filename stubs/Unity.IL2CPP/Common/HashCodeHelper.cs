// Stand-in for Unity.IL2CPP.Common (outside library): written from AlreTro's callers.
using System;

namespace Unity.IL2CPP.Common
{
    public static class HashCodeHelper
    {
        public static int Combine(int first, int second) => HashCode.Combine(first, second);
    }
}
