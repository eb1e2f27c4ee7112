// The start: plays the host. Creates the plug-in as the mod loader does, builds the world, then runs one
// command a line from standard input, and one frame of the engine after each.
using System;
using System.Collections.Generic;
using System.Globalization;
using CysaLia.BetterPaths;
using UnityEngine;

const string Usage = "Commands: tool pathen|paved, at X Z, aim X Z, click [shift], camera [X Y Z], stone N, ward X Z R, nobuild X Z R, look X Z";
var prefabs = new Dictionary<string, string> { ["pathen"] = "path_v2", ["paved"] = "paved_road_v2" };

var loader = new GameObject("BepInEx");
loader.AddComponent<Plugin>();
Player player = World.Build();
Console.WriteLine(Usage);

// The increment sends Update to the loader after every line read, so blank and unknown lines also
// advance one frame; the loop ends when standard input closes.
for (string line; (line = Console.ReadLine()) != null; loader.SendMessage("Update"))
{
    string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    // Everything after the command word is parsed as a number with the invariant culture, so "ward
    // 10 -5 3" gives n = {10, -5, 3}, and one bad word turns numbers false for the whole line.
    var n = new float[words.Length - 1];
    bool numbers = true;
    for (int i = 0; i < n.Length; i++)
        numbers &= float.TryParse(words[i + 1], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i]);

    switch (words[0])
    {
        // A case is taken only when its when clause holds; otherwise default prints the usage, so
        // "at 3" gives the usage.
        case "tool" when words.Length == 2 && prefabs.TryGetValue(words[1], out string prefab):
            player.SetSelectedPiece(prefab);
            break;
        case "at" when numbers && n.Length == 2:
            player.MoveTo(n[0], n[1]);
            break;
        case "aim" when numbers && n.Length == 2:
            player.AimAt(n[0], n[1]);
            break;
        case "click" when words.Length == 1 || (words.Length == 2 && words[1] == "shift"):
            // AltPlace is held only for this click and released right after, so the next plain
            // click does not inherit it.
            ZInput.SetButton("AltPlace", words.Length == 2);
            player.Click();
            ZInput.SetButton("AltPlace", false);
            Console.WriteLine($"Stone left: {player.CountItems(World.Stone)}");
            break;
        // With no numbers, the camera goes back to the player's eyes.
        case "camera" when n.Length == 0:
            GameCamera.instance.transform.position = player.GetEyePoint();
            break;
        case "camera" when numbers && n.Length == 3:
            GameCamera.instance.transform.position = new Vector3(n[0], n[1], n[2]);
            break;
        case "stone" when numbers && n.Length == 1:
            // The cast truncates, so "stone 2.9" gives 2.
            player.SetItemCount(World.Stone, (int)n[0]);
            break;
        case "ward" when numbers && n.Length == 3:
            // The height is left at zero because wards, like no-build areas, are measured by flat
            // distance.
            PrivateArea.AddWard(new Vector3(n[0], 0f, n[1]), n[2]);
            break;
        case "nobuild" when numbers && n.Length == 3:
            Location.AddNoBuild(new Vector3(n[0], 0f, n[1]), n[2]);
            break;
        case "look" when numbers && n.Length == 2:
            var at = new Vector3(n[0], 0f, n[1]);
            // False when no heightmap holds the point; break then leaves the switch.
            if (!ZoneSystem.instance.GetGroundHeight(at, out float height))
            {
                Console.WriteLine("No ground there.");
                break;
            }
            Color paint = Heightmap.FindHeightmap(at).GetPaint(at);
            // Blue above 0.5 and at least red counts as paved, else red above 0.5 counts as dirt,
            // so (1, 0, 0) reads dirt and an unpainted default reads grass.
            string kind = paint.b > 0.5f && paint.b >= paint.r ? "paved" : paint.r > 0.5f ? "dirt" : "grass";
            Console.WriteLine(FormattableString.Invariant($"Ground {height:0.00} m, {kind}"));
            break;
        default:
            Console.WriteLine(Usage);
            break;
    }
}
