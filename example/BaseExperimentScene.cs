using UnityEngine;

namespace Example
{
    internal static class BaseExperimentScene
    {
        public static void Build()
        {
        }
    }
}
