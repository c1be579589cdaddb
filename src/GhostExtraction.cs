/*
 * Removes valuables under the GhostValue effect from the round's haul list and keeps them aside in
 * a set. They go back into the haul only if, once the effect ends, they stand inside an extractor.
 * Whenever the list changes, the host rebuilds the current and maximum haul totals from the
 * filtered list. Refresh runs as a Harmony prefix ahead of round director and extraction point
 * methods, so those methods see the filtered list.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.RepoUtilityDrones;

// Keeps ghost-covered cargo outside the extraction haul.
public static class GhostExtraction
{
    private static readonly AccessTools.FieldRef<RoundDirector, int> CurrentHaul =
        AccessTools.FieldRefAccess<RoundDirector, int>("currentHaul");
    private static readonly AccessTools.FieldRef<RoundDirector, int> MaximumHaul =
        AccessTools.FieldRefAccess<RoundDirector, int>("currentHaulMax");
    private static readonly AccessTools.FieldRef<ValuableObject, float> Value =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    private static readonly AccessTools.FieldRef<ValuableObject, float> OriginalValue =
        AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
    /// <summary>
    /// Holds the objects taken out of the haul, which keeps a later release from losing them.
    /// </summary>
    private static readonly HashSet<GameObject> held = new HashSet<GameObject>();
    private static readonly List<GameObject> remove = new List<GameObject>();
    public static int SuppressedCount => held.Count;

    private static bool Ghost(GameObject go) => go != null && go.activeInHierarchy &&
        go.GetComponent<ValuableObject>() != null &&
        DroneDirector.Instance != null &&
        DroneDirector.Instance.HasEffect(go.GetComponent<PhysGrabObject>(), DroneKind.GhostValue);

    public static void Refresh()
    {
        // Outside a round or in the shop, held objects are forgotten without being put back.
        if (RoundDirector.instance == null || SemiFunc.RunIsShop())
        {
            held.Clear();
            return;
        }
        // Nothing is held and no ghost effect is active, so there is nothing to do.
        if (held.Count == 0 && !DroneDirector.AnyGhostActive) return;

        List<GameObject> haul = RoundDirector.instance.dollarHaulList;
        bool changed = false;

        // Release held objects that are gone or no longer ghost-covered; those
        // standing inside an extractor go back into the haul.
        remove.Clear();
        foreach (GameObject go in held)
        {
            if (go == null || !go.activeInHierarchy)
            { remove.Add(go); continue; }
            if (!Ghost(go))
            {
                RoomVolumeCheck rvc = go.GetComponent<RoomVolumeCheck>();
                if (rvc != null)
                {
                    // The room volume is refreshed before the extractor test so the result
                    // reflects the object's current spot.
                    rvc.CheckSet();
                    // The Contains check prevents a double entry when the game has already
                    // re-added the object.
                    if (NativeAccess.InExtractor(rvc) && !haul.Contains(go))
                    { haul.Add(go); changed = true; }
                }
                remove.Add(go);
            }
        }
        foreach (GameObject go in remove) held.Remove(go);

        // Take ghost-covered valuables out of the haul.
        for (int i = haul.Count - 1; i >= 0; i--)
            if (Ghost(haul[i]))
            {
                held.Add(haul[i]);
                haul.RemoveAt(i);
                changed = true;
            }

        if (changed && NativeAccess.Host)
        {
            // Totals are rebuilt from scratch, with each value truncated separately. Values 120.7
            // and 80.2 give 200. Valuable boxes add to the current sum only, not the maximum.
            int sum = 0, max = 0;
            foreach (GameObject go in haul)
                if (go != null)
                {
                    ValuableObject v = go.GetComponent<ValuableObject>();
                    if (v != null)
                    {
                        sum += (int)Value(v);
                        max += (int)OriginalValue(v);
                    }
                }
            foreach (ItemValuableBox box in RoundDirector.instance.valuableBoxHaulList)
                if (box != null) sum += (int)box.CurrentValue;
            CurrentHaul(RoundDirector.instance) = sum;
            MaximumHaul(RoundDirector.instance) = max;
        }
    }

    // ---------- reset ----------
    public static void Clear()
    {
        held.Clear();
        remove.Clear();
    }
}

/// <summary>
/// The prefix runs before each listed method, so haul reads, checks and destructions exclude
/// ghost-covered cargo.
/// </summary>
[HarmonyPatch]
internal static class GhostBeforeCountOrSuction
{
    private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(RoundDirector), "Update");
        yield return AccessTools.Method(typeof(RoundDirector), "HaulCheck");
        yield return AccessTools.Method(typeof(ExtractionPoint), "HaulInternalStatsUpdate");
        yield return AccessTools.Method(typeof(ExtractionPoint), "DestroyTheFirstPhysObjectsInHaulList");
        yield return AccessTools.Method(typeof(ExtractionPoint), "DestroyAllPhysObjectsInHaulList");
    }

    private static void Prefix() => GhostExtraction.Refresh();
}
