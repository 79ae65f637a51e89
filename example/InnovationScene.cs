using UnityEngine;

namespace Example
{
    internal static class InnovationScene
    {
        public static void Build()
        {
        }
    }
}
