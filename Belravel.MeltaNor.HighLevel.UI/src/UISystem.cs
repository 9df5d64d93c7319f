using System.Collections.Generic;

namespace Belravel.MeltaNor.HighLevel.UI
{
    /// <summary>
    /// A screen of the UI: its widgets under one root the size of the screen.
    /// </summary>
    public class Scene
    {
        public Widget RootWidget { get; } = new Widget { Width = 960, Height = 544 };
    }

    /// <summary>
    /// The scene shown, and the modal scenes shown over it, the last on top.
    /// </summary>
    public static class UISystem
    {
        public static Scene CurrentScene { get; private set; }

        public static void SetScene(Scene scene) {
            CurrentScene = scene;
        }

        public static void ShowModalScene(Scene scene) {
            modalSceneList.Add(scene);
        }

        public static void CloseModalScene(Scene scene) {
            modalSceneList.Remove(scene);
        }

        internal static List<Scene> modalSceneList = new List<Scene>();
    }
}
