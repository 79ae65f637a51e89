using UnityEngine;

namespace Example
{
    internal static class HomeScene
    {
        public static void Build()
        {
        }
    }
}
