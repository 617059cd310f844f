// The build's scenes, in build order, each built in code as its scene file would hold it.
using TMPro;
using TopDown.UI;
using UnityEngine;

namespace TopDown.Play
{
    public static partial class Scenes
    {
        /// <summary>The game's UI font: art, so a blank placeholder.</summary>
        public static TMP_FontAsset UiFont => Art<TMP_FontAsset>("Thaleah");

        public static void Register()
        {
            PlayerLoop.RegisterScene("MainMenu", MainMenu);
            PlayerLoop.RegisterScene("SampleScene", SampleScene);
            PlayerLoop.RegisterScene("DropdownSample", DropdownSampleScene);
        }

        /// <summary>Blank placeholder art, one asset a name.</summary>
        public static T Art<T>(string name) where T : Object
        {
            if (!art.TryGetValue((typeof(T), name), out Object made))
            {
                made = (T)System.Activator.CreateInstance(typeof(T), true);
                made.name = name;
                art[(typeof(T), name)] = made;
            }
            return (T)made;
        }

        private static readonly System.Collections.Generic.Dictionary<(System.Type, string), Object> art =
            new System.Collections.Generic.Dictionary<(System.Type, string), Object>();

        private static void MainMenu()
        {
            var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            camera.transform.position = new Vector3(0f, 0f, -10f);
            new GameObject("Main Menu").AddComponent<MainMenuController>().Set("font", UiFont);
        }
    }
}
