// Stand-in for the game's round classes (haul, extraction points, room volume checks). Not the real game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Keeps the round's haul: valuables standing in an extraction point and their total.</summary>
public partial class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public List<GameObject> dollarHaulList = new List<GameObject>();
    public List<ItemValuableBox> valuableBoxHaulList = new List<ItemValuableBox>();
    internal int currentHaul, currentHaulMax;
    internal ExtractionPoint extractionPointCurrent;
    internal List<GameObject> extractionPointList = new List<GameObject>();
    /// <summary>Valuables that were inside an extraction point last frame.</summary>
    private readonly HashSet<GameObject> inside = new HashSet<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        // A valuable enters the haul once, when it comes into an extraction point, and leaves it
        // when it goes out again.
        foreach (ValuableObject v in FindObjectsOfType<ValuableObject>())
        {
            RoomVolumeCheck room = v.GetComponent<RoomVolumeCheck>();
            if (room == null) continue;
            room.CheckSet();
            GameObject go = v.gameObject;
            if (room.inExtractionPoint)
            {
                if (inside.Add(go) && !dollarHaulList.Contains(go)) dollarHaulList.Add(go);
            }
            else if (inside.Remove(go)) dollarHaulList.Remove(go);
        }
        inside.RemoveWhere(go => go == null);
        HaulCheck();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HaulCheck()
    {
        int sum = 0, max = 0;
        for (int i = dollarHaulList.Count - 1; i >= 0; i--)
        {
            ValuableObject v = dollarHaulList[i] != null ? dollarHaulList[i].GetComponent<ValuableObject>() : null;
            if (v == null) { dollarHaulList.RemoveAt(i); continue; }
            sum += (int)v.dollarValueCurrent;
            max += (int)v.dollarValueOriginal;
        }
        foreach (ItemValuableBox box in valuableBoxHaulList)
            if (box != null) sum += (int)box.CurrentValue;
        currentHaul = sum;
        currentHaulMax = max;
    }
}

public partial class ExtractionPoint : MonoBehaviour
{
    public enum State { Idle, Active, Extracting, Complete, Next }
    internal State currentState;
    /// <summary>The trigger volume valuables are brought into.</summary>
    public BoxCollider volume;
    /// <summary>Value of the haul standing inside this point.</summary>
    public int haulCurrent;

    private void Update()
    {
        if (currentState == State.Active) HaulInternalStatsUpdate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HaulInternalStatsUpdate()
    {
        int sum = 0;
        if (RoundDirector.instance != null && volume != null)
            foreach (GameObject go in RoundDirector.instance.dollarHaulList)
            {
                ValuableObject v = go != null ? go.GetComponent<ValuableObject>() : null;
                if (v != null && volume.bounds.Contains(go.transform.position)) sum += (int)v.dollarValueCurrent;
            }
        haulCurrent = sum;
    }

    /// <summary>Host-side: extracts one object of the haul.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyTheFirstPhysObjectsInHaulList()
    {
        if (RoundDirector.instance == null) return;
        List<GameObject> haul = RoundDirector.instance.dollarHaulList;
        while (haul.Count > 0)
        {
            GameObject go = haul[0];
            haul.RemoveAt(0);
            if (go != null) { Destroy(go); return; }
        }
    }

    /// <summary>Host-side: extracts the whole haul.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInHaulList()
    {
        if (RoundDirector.instance == null) return;
        List<GameObject> haul = RoundDirector.instance.dollarHaulList;
        foreach (GameObject go in haul)
            if (go != null) Destroy(go);
        haul.Clear();
    }
}

/// <summary>Tells which room volumes an object is in; here, whether it is inside an extraction point.</summary>
public partial class RoomVolumeCheck : MonoBehaviour
{
    internal bool inExtractionPoint;

    public void CheckSet()
    {
        inExtractionPoint = false;
        Vector3 p = transform.position;
        foreach (ExtractionPoint point in FindObjectsOfType<ExtractionPoint>())
            if (point.volume != null && point.volume.enabled && point.volume.bounds.Contains(p)) { inExtractionPoint = true; return; }
    }
}
