using UnityEngine;

namespace CysaLia.BetterPaths;

// One player-made piece of path: a flat ribbon between the gesture's two endpoints that feathers
// out toward `Blend` so it meets the untouched ground.
internal struct Strip
{
    // Shorter than this a drag is treated as a tap and becomes one pad.
    public const float MinLength = 0.5f;

    public Vector3 Start, End;

    // Transition at each edge (0 = none, hard border).
    public float HalfWidth, Blend;
    public PaintMode Paint;
    public int PaintPrefabHash; // 0 when the stroke is not painted
    public bool PaintOnly;      // repaint in place, never lower or raise the terrain
    public Tool Tool;           // the tool that made it
    public int CostMultiplier;  // build cost multiplier

    public float Length => new Vector2(End.x - Start.x, End.z - Start.z).magnitude;
    public bool IsPad => Length < MinLength;
    // A tap collapses onto its single endpoint, so centre the pad there instead of at a midpoint
    // that no longer exists.
    public Vector3 Center => IsPad ? End : (Start + End) * 0.5f;

    // Distance at which weight reaches zero. Must be an upper bound.
    public float Reach => (IsPad ? 0f : Length * 0.5f) + HalfWidth + Blend;

    // Horizontal bounds of the stroke including the blend, so the caller can clip to a window
    // instead of a disc.
    public void Bounds(out Vector2 min, out Vector2 max)
    {
        float outer = HalfWidth + Blend;
        Vector3 a = IsPad ? End : Start;
        min = new Vector2(Mathf.Min(a.x, End.x) - outer, Mathf.Min(a.z, End.z) - outer);
        max = new Vector2(Mathf.Max(a.x, End.x) + outer, Mathf.Max(a.z, End.z) + outer);
    }

    // Unit vector along the ribbon on the ground plane.
    public Vector3 Direction
    {
        get
        {
            Vector3 d = new(End.x - Start.x, 0f, End.z - Start.z);
            return d.sqrMagnitude > 1e-6f ? d.normalized : Vector3.forward;
        }
    }

    // t is the fraction along the ribbon, 0..1, clamped outside it.
    public bool Weight(float x, float z, out float weight, out float height)
    {
        float t, r;
        if (IsPad)
        {
            float dx = x - End.x, dz = z - End.z;
            r = new Vector2(dx, dz).magnitude - HalfWidth;
            t = 1f;
        }
        else
        {
            float len = Length;
            // Direction falls back to forward only for a zero-length stroke, which is a pad and
            // never reaches here, so len is above MinLength and the division below is safe.
            Vector3 dir = Direction;
            float dx = x - Start.x, dz = z - Start.z;
            float signed = dx * dir.x + dz * dir.z;

            // Behind the start means behind the stroke, not off to the side of it.
            if (signed < 0f)
            {
                weight = 0f;
                height = 0f;
                return false;
            }

            // Distance out from the ribbon's edge; past End the far end is rounded.
            float across = Mathf.Max(0f, Mathf.Abs(dx * dir.z - dz * dir.x) - HalfWidth);
            float beyond = signed - len;
            // Past End the distance is measured from the end corner, so the far end rounds off;
            // the near end stays square because points behind Start were already rejected.
            r = beyond > 0f ? Mathf.Sqrt(beyond * beyond + across * across) : across;
            // For example a point 3 m along a 6 m stroke gets t = 0.5 and sits halfway between the
            // two end heights.
            t = Mathf.Clamp01(signed / len);
        }

        // A pad uses t = 1, so its height is End.y, which Make sets equal to Start.y.
        height = Mathf.Lerp(Start.y, End.y, t);

        if (r <= 0f)
        {
            weight = 1f;
            return true;
        }

        // With Blend = 0 any r above zero lands here, so the division below never sees a zero
        // Blend.
        if (r >= Blend)
        {
            weight = 0f;
            return false;
        }

        // Smoothstep out to nothing.
        float f = r / Blend;
        // At r = Blend / 2, f = 0.5 and weight = 1 - 0.25 * 2 = 0.5; weight falls from 1 at the
        // edge to 0 at Blend.
        weight = 1f - f * f * (3f - 2f * f);
        return true;
    }

    /// <summary>
    /// Tool and CostMultiplier are not sent, so a strip built by Read leaves them at their
    /// defaults; Read must take the fields in this same order.
    /// </summary>
    public void Write(ZPackage pkg)
    {
        pkg.Write(Start);
        pkg.Write(End);
        pkg.Write(HalfWidth);
        pkg.Write(Blend);
        pkg.Write((int)Paint);
        pkg.Write(PaintPrefabHash);
        pkg.Write(PaintOnly);
    }

    public static Strip Read(ZPackage pkg) => new()
    {
        Start = pkg.ReadVector3(),
        End = pkg.ReadVector3(),
        HalfWidth = pkg.ReadSingle(),
        Blend = pkg.ReadSingle(),
        Paint = (PaintMode)pkg.ReadInt(),
        PaintPrefabHash = pkg.ReadInt(),
        PaintOnly = pkg.ReadBool(),
    };

    // True when this strip is one the local UI could have produced, so an apply pass can drop
    // anything a peer invented from the fields Read round-trips verbatim.
    public bool IsSane()
    {
        if (!Finite(Start) || !Finite(End)) return false;
        if (HalfWidth <= 0f || HalfWidth > 5f) return false;
        if (Blend < 0f || Blend > 5f) return false;
        // One metre of slack over the feet distance gate, since that gate measures from the feet
        // while the stroke's length is measured end to end.
        if (Length > Settings.MaxDistance.Value + 1f) return false;
        // A repaint with nothing to paint would do no work at all.
        if (PaintOnly && Paint == PaintMode.None) return false;
        return Paint switch
        {
            PaintMode.None => PaintPrefabHash == 0,
            PaintMode.Dirt => PaintPrefabHash == Tools.PathenPrefab.GetStableHashCode(),
            PaintMode.Paved => PaintPrefabHash == Tools.PavedRoadPrefab.GetStableHashCode(),
            _ => false,
        };
    }

    /// <summary>
    /// Any NaN or infinity in a component makes the sum NaN or infinite, so one test covers all
    /// three.
    /// </summary>
    static bool Finite(Vector3 v) => !float.IsNaN(v.x + v.y + v.z) && !float.IsInfinity(v.x + v.y + v.z);

    // Builds a strip from the feet to the aim point, or says why it is too far away. Shared by both
    // tools so the distance gate and its message stay identical whichever tool is held.
    public static bool TryFromFeet(Player player, Vector3 aim, Tool tool, out Strip strip, out string error)
    {
        strip = default;
        error = null;

        Vector3 feet = player.transform.position;
        float dist = new Vector2(aim.x - feet.x, aim.z - feet.z).magnitude;
        if (dist > Settings.MaxDistance.Value)
        {
            error = $"Too far from your feet ({dist:0} m, max {Settings.MaxDistance.Value:0} m). "
                + "Stand closer, or use the build camera.";
            return false;
        }

        strip = Make(player, feet, aim, tool);
        return true;
    }

    // One stroke between two already-validated points, with the ground under each end solved
    // locally so the two ends meet at matching heights rather than wherever the pointer intersected.
    public static Strip Make(Player player, Vector3 start, Vector3 aim, Tool tool)
    {
        Strip strip = new()
        {
            Start = start,
            End = aim,
            HalfWidth = Settings.Width.Value * 0.5f,
            Blend = Settings.EdgeBlend.Value,
            Paint = Tools.Paint(tool),
            PaintPrefabHash = Tools.PaintPrefabHash(tool),
            PaintOnly = Tools.PaintOnly(tool),
            Tool = tool,
            CostMultiplier = 1,
        };

        Vector3 dir = strip.Direction;
        if (strip.IsPad)
        {
            // A tap has no stroke direction, so the player's facing flattened onto the ground sets
            // which way the pad is sampled across.
            dir = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up);
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.forward;
        }

        // cross = up x dir, so each end is averaged across the stroke where that end sits.
        Vector3 side = new(dir.z, 0f, -dir.x);

        // Solved locally at both ends, so the request carries finished heights.
        strip.Start.y = GroundAcross(start, side, strip.HalfWidth);
        // A pad reuses the start height so both ends agree and the pad stays level.
        strip.End.y = strip.IsPad ? strip.Start.y : GroundAcross(aim, side, strip.HalfWidth);

        return strip;
    }

    // Average ground height at five points across the stroke, from edge to edge.
    static float GroundAcross(Vector3 center, Vector3 side, float halfWidth)
    {
        float sum = 0f;
        int n = 0;
        for (int i = -2; i <= 2; i++)
        {
            // Samples at -1, -0.5, 0, 0.5 and 1 times halfWidth, so the outer two sit on the
            // ribbon's edges.
            if (ZoneSystem.instance.GetGroundHeight(center + side * (halfWidth * i * 0.5f), out float g))
            {
                sum += g;
                n++;
            }
        }

        // When no sample hits ground the given point's own height is kept.
        return n > 0 ? sum / n : center.y;
    }
}
