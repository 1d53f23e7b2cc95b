/*
 * Starts the game from Unity's Start. It applies the frame rate, the UI standard size and scale
 * range, the FairyGUI settings and GA from Custom, then runs Run as an Async. Run loads the saved
 * version, yields through the version check, applies the updates only when the check collected at
 * least one, saves the version, and only then initialises the UI list.
 */
using System.Collections.Generic;
using FairyGUI;
using TinyMUD;
using UnityEngine;

namespace Module
{
    // The start: Unity would run it from the first scene.
    public class Launcher : MonoBehaviour
    {
        private void Start()
        {
            Application.targetFrameRate = Custom.FrameRate;
            UI.SetStandardSize(Custom.PixelWidth, Custom.PixelHeight);
            UI.SetScaleFactor(Custom.MinFactor, Custom.MaxFactor);
            UIConfig.globalModalWaiting = Custom.GlobalModalWaiting;
            UIConfig.defaultFont = Custom.DefaultFont;
            GA.Init();
            Async.Create(Run());
        }

        private static IEnumerable<Async> Run()
        {
            Path.LoadVersion();
            var updates = new List<Path.Patch>();
            foreach (var step in Path.CheckVersion(updates))
                yield return step;
            if (updates.Count > 0)
            {
                foreach (var step in Path.UpdateVersion(updates))
                    yield return step;
            }
            Path.SaveVersion();
            UI.InitList();
        }
    }
}
