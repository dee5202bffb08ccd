using FistVR;
using UnityEngine;

// The tests share the scene, GM and RadiationZone.ActiveZones, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host's part in a test: a reset scene and game state, two hands as the game has them, and
/// helpers to build objects inactive (as a prefab is loaded), step frames and drive the hands.
/// </summary>
public abstract class HostTest
{
    protected const float Dt = 1f / 90f;

    protected readonly FVRViveHand Hand0;
    protected readonly FVRViveHand Hand1;

    protected HostTest()
    {
        Engine.Reset();
        RadiationZone.ActiveZones.Clear();
        SM.Played.Clear();
        AM.SRoundDisplayDataDic.Clear();
        AM.BDCC = new AnimationCurve();
        GM.CurrentSceneSettings = new FVRSceneSettings();
        GM.Options = new GameOptions();
        GM.CurrentPlayerBody = null;
        Hand0 = NewHand("Hand0", new Vector3(-0.3f, 1f, 0f));
        Hand1 = NewHand("Hand1", new Vector3(0.3f, 1f, 0f));
        Hand0.OtherHand = Hand1;
        Hand1.OtherHand = Hand0;
        GM.CurrentMovementManager = new FVRMovementManager { Hands = new[] { Hand0, Hand1 } };
    }

    private static FVRViveHand NewHand(string name, Vector3 pos)
    {
        GameObject go = new GameObject(name);
        go.transform.position = pos;
        FVRViveHand hand = go.AddComponent<FVRViveHand>();
        hand.PalmTransform = new GameObject(name + "Palm").transform;
        hand.PalmTransform.SetParent(go.transform, false);
        hand.Input.Pos = pos;
        return hand;
    }

    /// <summary>
    /// A root is made inactive, so its components wait for Activate; a child is placed under its
    /// parent at a local position.
    /// </summary>
    protected static GameObject Obj(string name, GameObject parent = null, Vector3 localPos = default(Vector3))
    {
        GameObject go = new GameObject(name);
        if (parent == null) go.SetActive(false);
        else go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPos;
        return go;
    }

    protected static BoxCollider Box(GameObject go, Vector3 size, int layer = 0)
    {
        go.layer = layer;
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        return box;
    }

    protected static void Step(int frames = 1, float dt = Dt)
    {
        for (int i = 0; i < frames; i++) Engine.Step(dt);
    }

    protected static void Grab(FVRInteractiveObject obj, FVRViveHand hand)
    {
        obj.BeginInteraction(hand);
        hand.ForceSetInteractable(obj);
    }

    protected static void Release(FVRInteractiveObject obj, FVRViveHand hand)
    {
        hand.EndInteractionIfHeld(obj);
    }

    /// <summary>
    /// A touchpad press at the given axes, lasting one frame.
    /// </summary>
    protected static void Touchpad(FVRViveHand hand, float x, float y)
    {
        hand.Input.TouchpadAxes = new Vector2(x, y);
        hand.Input.TouchpadDown = true;
        Step();
    }

    protected static int Played(string kind)
    {
        return SM.Played.FindAll(s => s.Kind == kind).Count;
    }

    protected static int Played(AudioEvent ev)
    {
        return SM.Played.FindAll(s => s.Event == ev).Count;
    }

    /// <summary>
    /// An inactive round whose projectile prefab is a separate object, as the game loads them.
    /// </summary>
    protected static FVRFireArmRound Round(FireArmRoundType type = FireArmRoundType.a762_51_Nato)
    {
        GameObject go = Obj("Round");
        Box(go, new Vector3(0.01f, 0.01f, 0.05f));
        FVRFireArmRound round = go.AddComponent<FVRFireArmRound>();
        round.RoundType = type;
        round.BallisticProjectilePrefab = Obj("Projectile");
        round.BallisticProjectilePrefab.AddComponent<BallisticProjectile>();
        return round;
    }
}
