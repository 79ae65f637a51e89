// The build settings: the three scenes by name and build index, each built in code as its scene
// file would hold it.
using UnityEngine;

namespace Example
{
    public static class Scenes
    {
        public static void Register()
        {
            EngineHost.RegisterScene("开始", 0, HomeScene.Build);
            EngineHost.RegisterScene("基础实验", 1, BaseExperimentScene.Build);
            EngineHost.RegisterScene("InnovationExperimentScene", 2, InnovationScene.Build);
        }
    }
}
