using UnityEngine;

namespace CysaLia.BetterPaths;

// Which stroke tool a placed piece belongs to.
internal enum Tool
{
    None,
    Pathen,
    PavedRoad,
}

// What a stroke paints onto the ground.
internal enum PaintMode
{
    None,   // not painted
    Dirt,   // dirt path
    Paved,  // paved road
}

// Who a stroke belongs to, keyed off the prefab name of the placed piece.
internal static class Tools
{
    public const string PathenPrefab = "path_v2";
    public const string PavedRoadPrefab = "paved_road_v2";

    public static Tool Of(GameObject go)
    {
        // A missing object maps to None, which Handles always rejects.
        if (go == null) return Tool.None;
        return Utils.GetPrefabName(go) switch
        {
            PathenPrefab => Tool.Pathen,
            PavedRoadPrefab => Tool.PavedRoad,
            _ => Tool.None,
        };
    }

    // Whether the config enables the tool.
    public static bool Handles(Tool tool) => tool switch
    {
        Tool.Pathen => Settings.PathenGrades.Value,
        Tool.PavedRoad => Settings.PavedRoadPaints.Value,
        _ => false,
    };

    // Paved road only repaints; it never changes the terrain height.
    public static bool PaintOnly(Tool tool) => tool == Tool.PavedRoad;

    /// <summary>
    /// Tools not listed fall back to None, which IsSane only accepts with a zero prefab hash.
    /// </summary>
    public static PaintMode Paint(Tool tool) => tool switch
    {
        Tool.Pathen => PaintMode.Dirt,
        Tool.PavedRoad => PaintMode.Paved,
        _ => PaintMode.None,
    };

    /// <summary>
    /// Must match the hashes IsSane expects for each mode, or strips from this tool are dropped on
    /// receipt.
    /// </summary>
    public static int PaintPrefabHash(Tool tool) => Paint(tool) switch
    {
        PaintMode.Dirt => PathenPrefab.GetStableHashCode(),
        PaintMode.Paved => PavedRoadPrefab.GetStableHashCode(),
        _ => 0,
    };

    // The game's own hold flag does not track the secondary binding on gamepad, so read the device
    // the player is actually using.
    public static bool AltPlaceHeld(Player player)
    {
        if (ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive())
        {
            return Access.AltPlace(player);
        }

        // JoyAltPlace counts only while JoyRotate is up, so the rotate combination on the same
        // controller is not taken as alt-place.
        return ZInput.GetButton("AltPlace") || (ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate"));
    }
}
