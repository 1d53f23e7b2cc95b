// The host: plays Unity's part for the module. Usage: Example GAME PERSISTENT WIDTH HEIGHT, then
// commands on standard input: down X Y, move X Y, up X Y, screen W H, dump.
using System;
using System.Globalization;
using System.IO;
using FairyGUI;
using Module;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// The arguments are the data path, the persistent path (created when missing) and the screen
    /// width and height; a missing or non-numeric argument throws.
    /// </summary>
    public static void Main(string[] args)
    {
        Application.dataPath = args[0];
        Application.persistentDataPath = args[1];
        Directory.CreateDirectory(args[1]);
        Screen.SetResolution(int.Parse(args[2]), int.Parse(args[3]), true);
        new GameObject("Launcher").AddComponent<Launcher>();
        // Runs ten frames after startup and after each command, unknown ones included, so that
        // next-frame callbacks have run before the next line is read.
        Frames();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Runs of spaces count as one separator, and blank lines are skipped.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            switch (words[0])
            {
                case "down":
                    Touch(words, TouchPhase.Began);
                    break;
                case "move":
                    Touch(words, TouchPhase.Moved);
                    break;
                case "up":
                    Touch(words, TouchPhase.Ended);
                    break;
                case "screen":
                    // Parsed with the current culture, unlike the touch coordinates; a missing W
                    // or H throws and ends the host.
                    Screen.SetResolution(int.Parse(words[1]), int.Parse(words[2]), true);
                    break;
                case "dump":
                    Dump(GRoot.inst, string.Empty);
                    break;
                default:
                    Console.Error.WriteLine("unknown command: " + line);
                    break;
            }
            Frames();
        }
    }

    private static void Frames()
    {
        for (var i = 0; i < 10; ++i)
            PlayerLoop.Frame();
    }

    private static void Touch(string[] words, TouchPhase phase)
    {
        // Always touch id 0. The coordinates use the invariant culture, so "12.5" parses in any
        // locale.
        Stage.inst.Touch(0, float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), phase);
    }

    // What the renderer would draw: each visible object's screen rectangle, then its title or progress.
    private static void Dump(GComponent component, string indent)
    {
        for (var i = 0; i < component.numChildren; ++i)
        {
            var child = component.GetChildAt(i);
            // A hidden child is skipped along with its whole subtree.
            if (!child.visible) continue;
            var from = child.LocalToGlobal(Vector2.zero);
            // Both corners go through the same parent chain. For example, a child at (10,20) of
            // size 100x40 directly under an unmoved root prints (10,20)-(110,60).
            var to = child.LocalToGlobal(new Vector2(child.width, child.height));
            var text = string.Format(CultureInfo.InvariantCulture, "{0}{1} ({2:0},{3:0})-({4:0},{5:0})", indent, child.name, from.x, from.y, to.x, to.y);
            // A GButton is also a GLabel, so buttons print their title as well.
            if (child.asLabel != null) text += " \"" + child.asLabel.title + "\"";
            if (child.asProgress != null) text += string.Format(" {0}/{1}", child.asProgress.value, child.asProgress.max);
            Console.WriteLine(text);
            // Each level adds two spaces, and labels and progress bars are components too, so
            // their children are listed under them.
            if (child.asCom != null) Dump(child.asCom, indent + "  ");
        }
    }
}
