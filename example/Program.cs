/*
 * The start: plays the host's part. It sets up GM, builds each rig inactive with the references a
 * prefab would set, activates them, runs a few seconds of frames with one scripted hand and prints
 * one line per component with what it shows.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Builds a small scene of game components and drives it with one scripted hand, printing one line
/// per component. Main sets the game's globals, then creates every rig through Obj, which keeps
/// each parentless object inactive and collects it in s_roots. Main wires all references and only
/// then activates the roots together, so components on them wake with their references already set.
/// After that, the helpers move s_hand, set its trigger and touchpad input, and call Step to
/// advance fixed 1/90 s frames. Every shot reaches s_shots through the scene's shot event, and
/// Shots counts the entries per firearm.
/// </summary>
public static class Program
{
    /// <summary>
    /// Each parentless object Obj creates, held inactive until Main has wired every rig and
    /// activates them in one pass.
    /// </summary>
    private static readonly List<GameObject> s_roots = new List<GameObject>();
    /// <summary>
    /// One entry per shot in firing order, so a firearm that fired twice appears twice.
    /// </summary>
    private static readonly List<FVRFireArm> s_shots = new List<FVRFireArm>();
    /// <summary>
    /// Hand0; every helper moves or feeds input to this hand only, while Hand1 serves as the other
    /// hand and the watch's target.
    /// </summary>
    private static FVRViveHand s_hand;

    public static int Main()
    {
        // The game: options, two hands (Hand0 is scripted), player, laser mask, drag, a berm.
        GM.Options.QuickbeltOptions.BoltActionModeSetting = QuickbeltOptions.BoltActionMode.Quickbolting;
        // FVRFireArm.Fire calls OnShotFired(this) on these scene settings, so each fired round
        // appends its firearm here; it is subscribed before any rig exists.
        GM.CurrentSceneSettings.ShotFiredEvent += s_shots.Add;
        s_hand = NewHand("Hand0", -0.3f);
        FVRViveHand other = NewHand("Hand1", 0.3f);
        // The hands are linked both ways, each naming the other.
        s_hand.OtherHand = other;
        other.OtherHand = s_hand;
        GM.CurrentMovementManager = new FVRMovementManager { Hands = new[] { s_hand, other } };
        var body = Obj("Player").AddComponent<FVRPlayerBody>();
        // The head sits 1.6 m above the player root; the overlay quad is later looked up under
        // this head's camera.
        body.Head = Obj("Head", body.gameObject, 0f, 1.6f).transform;
        body.EyeCam = body.Head.gameObject.AddComponent<Camera>();
        GM.CurrentPlayerBody = body;
        // ~0 has every bit set, so the laser-hit mask includes all layers.
        Obj("Managers").AddComponent<FXM>().LM_LaserHit = ~0;
        AM.BDCC = new AnimationCurve(new Keyframe(0f, 0.15f), new Keyframe(1f, 0.4f), new Keyframe(3f, 0.25f));
        // The berm's centre is 120 m along +z, and its box is 60 m wide, 20 m high and 1 m deep.
        Obj("Berm", null, 0f, 1f, 120f).AddComponent<BoxCollider>().size = new Vector3(60f, 20f, 1f);

        // A carbine with its parts, a scope and the laser unit (dial, L/M/R buttons) on its rail.
        GameObject carbineGo = Obj("Carbine", null, 2f, 1f);
        // Rig roots are spaced 2 m apart along x, from 2 for the carbine to 12 for the recoilless,
        // all at a height of 1 m.
        var carbine = carbineGo.AddComponent<ClosedBoltWeapon>();
        // Chamber also sets the carbine's RoundType and seats a live round, so the first trigger
        // break can fire.
        carbine.Chamber = Chamber(carbine, 0.1f, FireArmRoundType.a556_45_Nato);
        carbine.MuzzlePos = Obj("Muzzle", carbineGo, 0f, 0f, 0.5f).transform;
        carbine.Bolt = Obj("Bolt", carbineGo, 0f, 0.03f).AddComponent<ClosedBolt>();
        carbine.Bolt.Point_Bolt_Forward = Obj("BoltForward", carbineGo, 0f, 0.03f).transform;
        // The rear point sits 0.1 m behind the forward one. BoltTravel projects the hand onto this
        // line: a hand at the rear gives t = 1, so the bolt is Rear, and a hand back at the front
        // gives t below 0.01, so it is Forward.
        carbine.Bolt.Point_Bolt_Rear = Obj("BoltRear", carbineGo, 0f, 0.03f, -0.1f).transform;
        carbineGo.AddComponent<ClosedBoltQBFixed>().ClosedBoltWeapon = carbine;
        // Only the transform is kept, so that its y angle can be printed after the touchpad
        // presses.
        Transform selector = Obj("SelectorPart", carbineGo, 0.02f).AddComponent<FireAttachableFireSelector>().transform;
        var rearGrip = Obj("RearGrip", carbineGo, 0f, -0.05f, -0.1f).AddComponent<AltGrip_Rear>();
        rearGrip.PoseOverride = Obj("PoseOverride", rearGrip.gameObject).transform;
        // The rear pose point is separate from the grip, 0.25 m behind the carbine's origin, so
        // the printed position check can show whether the override was moved onto it.
        rearGrip.RearPosePoint = Obj("RearPosePoint", carbineGo, 0f, -0.04f, -0.25f).transform;
        GameObject scope = Obj("Scope", carbineGo, 0f, 0.06f);
        var nv = Obj("NightVision", scope, 0.02f).AddComponent<PIPScopeVisionToggle>();
        nv.PScope = scope.AddComponent<PIPScope>();
        nv.PScopeController = scope.AddComponent<PIPScopeController>();
        nv.ButtonGeo = Obj("ButtonGeo", nv.gameObject).transform;
        var rail = Obj("Rail", carbineGo, 0f, 0.02f, 0.3f).AddComponent<FVRFireArmAttachmentMount>();
        // Rail.Parent is the carbine, so GetRootObject from the laser unit walks from the unit
        // through curMount to the carbine and stops there, because the carbine is not an
        // attachment.
        rail.Parent = carbine;
        GameObject unit = Obj("LaserUnit", rail.gameObject);
        unit.AddComponent<FVRFireArmAttachment>().curMount = rail;
        var laser = Obj("Laser", unit).AddComponent<LaserLightAttachment>();
        // Four settings give SettingsIndex the valid indices 0 to 3.
        for (int i = 0; i < 4; i++) laser.Settings.Add(new LaserLightSetting());
        var lrf = unit.AddComponent<AdvanceLaserSightController>();
        lrf.InitialModeIndex = 4;
        lrf.Page1_SolutionObject = Obj("Page1", unit);
        lrf.P1_CompassText = Label(lrf);
        lrf.P1_ModeText = Label(lrf);
        lrf.P1_RangeText = Label(lrf);
        lrf.P1_ElevationText = Label(lrf);
        // Knob casts its role number to ControlRole. By Main's comments, role 0 is the dial and
        // role 3 is the R button; roles 1 and 2 are built but not kept.
        AdvanceLaserSightKnob dial = Knob(unit, 0);
        dial.ModeKnobMesh = Obj("KnobMesh", dial.gameObject).transform;
        Knob(unit, 1);
        Knob(unit, 2);
        AdvanceLaserSightKnob buttonR = Knob(unit, 3);

        // The OICW, its launcher with a dust cover, and the rangefinder that sets grenade range.
        GameObject oicwGo = Obj("OICW", null, 4f, 1f);
        var oicw = oicwGo.AddComponent<OICW>();
        // Array.ConvertAll casts 0, 1 and 2 to the enum, giving Safe, Single and FullAuto, each
        // with a SelectorPosition of 0.
        oicw.FireSelector_Modes = Array.ConvertAll(new[] { 0, 1, 2 }, i => new ClosedBoltWeapon.FireSelectorMode { ModeType = (ClosedBoltWeapon.FireSelectorModeType)i });
        oicw.Chamber = Chamber(oicw, 0.1f, FireArmRoundType.a556_45_Nato);
        var gl = Obj("Launcher", oicwGo, 0f, -0.06f, 0.1f).AddComponent<AttachableClosedBoltWeapon>();
        oicw.GL = gl;
        // The launcher gets two modes, Safe and Single.
        gl.FireSelector_Modes = Array.ConvertAll(new[] { 0, 1 }, i => new AttachableClosedBoltWeapon.FireSelectorMode { ModeType = (AttachableClosedBoltWeapon.FireSelectorModeType)i });
        // The grenade chamber sits at the launcher's origin.
        gl.Chamber = Chamber(gl, 0f, FireArmRoundType.a40_46_Grenade);
        var cover = Obj("DustCover", gl.gameObject, 0.03f).AddComponent<AttachableClosedBoltReceiverDustCoverTrigger>();
        cover.Bolt = Obj("Bolt", gl.gameObject).AddComponent<AttachableClosedBolt>();
        cover.Bolt.Weapon = gl;
        cover.DustCoverGeo = Obj("CoverGeo", cover.gameObject).transform;
        cover.OpenRot = 90f;
        var ranger = Obj("Rangefinder", oicwGo, 0f, 0.05f, 0.3f).AddComponent<RangeFinderChamber>();
        ranger.grip = oicw;
        // The rangefinder points at the launcher's chamber, whose round supplies the grenade
        // projectile read later.
        ranger.chamber = gl.Chamber;
        ranger.lm = ~0;
        ranger.aperture = ranger.transform;
        ranger.rangedisplay = ranger.gameObject.AddComponent<Text>();

        // A bolt-action rifle with bipod, stabiliser grip, underbarrel and master selector.
        GameObject rifleGo = Obj("Rifle", null, 6f, 1f);
        var rifle = rifleGo.AddComponent<BoltActionRifle>();
        // The rifle has only Safe and Single, so it fires at most once per trigger pull.
        rifle.FireSelector_Modes = Array.ConvertAll(new[] { 0, 1 }, i => new BoltActionRifle.FireSelectorMode { ModeType = (BoltActionRifle.FireSelectorModeType)i });
        rifle.Chamber = Chamber(rifle, 0.1f, FireArmRoundType.a762_51_Nato);
        rifle.Bipod = Obj("Bipod", rifleGo, 0f, -0.05f, 0.5f).AddComponent<FVRFireArmBipod>();
        // The bipod starts active, and its state is read right after the stabiliser is grabbed.
        rifle.Bipod.IsBipodActive = true;
        var stabiliser = Obj("StabiliserGrip", rifleGo, 0f, -0.05f, -0.3f).AddComponent<RearStabilizerGrip>();
        stabiliser.PrimaryObject = rifle;
        var ubAttachment = Obj("UnderbarrelMount", rifleGo, 0f, -0.06f, 0.2f).AddComponent<FVRFireArmAttachment>();
        var ub = Obj("Underbarrel", ubAttachment.gameObject).AddComponent<AttachableClosedBoltWeapon>();
        ub.Attachment = ubAttachment;
        // The underbarrel gets Safe, Single and FullAuto.
        ub.FireSelector_Modes = Array.ConvertAll(new[] { 0, 1, 2 }, i => new AttachableClosedBoltWeapon.FireSelectorMode { ModeType = (AttachableClosedBoltWeapon.FireSelectorModeType)i });
        ub.Chamber = Chamber(ub, 0f, FireArmRoundType.a40_46_Grenade);
        var master = rifleGo.AddComponent<FireFromMainHand>();
        master.MainRifle = rifle;
        master.Underbarrel = ub;
        master.MasterSelector = Obj("MasterSelector", rifleGo, 0.02f).transform;
        // The master selector angles are 0, 45, 90 and 135 degrees about z for indices 0 to 3.
        for (int i = 0; i < 4; i++) master.MasterSelectorRotations[i] = new Vector3(0f, 0f, 45f * i);
        master.MainTriggerAnim.Trigger = Obj("Trigger", rifleGo, 0f, -0.03f).transform;
        master.MainTriggerAnim.RearwardValue = 20f;
        master.UnderbarrelTriggerAnim.Trigger = Obj("Trigger", ub.gameObject, 0f, -0.03f).transform;
        // The two triggers have different rearward values, 20 and 15, so the printed pair shows
        // which trigger moved.
        master.UnderbarrelTriggerAnim.RearwardValue = 15f;

        // The anti-tank launcher with its tail latch and its shell, which starts at the back.
        GameObject pgGo = Obj("Pansarvarnsgevar", null, 8f, 1f);
        pgGo.AddComponent<Rigidbody>();
        var pg = pgGo.AddComponent<Pansarvarnsgevar_Launcher>();
        // The launcher's chamber sits 0.5 m back, at the same z as the shell's Back point, so the
        // shell starts seated at the rear.
        pg.Chamber = Chamber(pg, -0.5f, FireArmRoundType.a40_46_Grenade);
        pg.COM = Obj("COM", pgGo, 0f, 0f, 0.2f).transform;
        pg.Trigger = Obj("Trigger", pgGo, 0f, -0.05f, -0.4f).transform;
        pg.SafetyLever = Obj("Safety", pgGo, 0.02f, -0.03f, -0.4f).transform;
        pg.SafetyOnValue = 30f;
        var latch = Obj("TailLatch", pgGo, 0f, 0f, -0.6f).AddComponent<Pansarvarnsgevar_Latch>();
        pg.TailLatch = latch;
        latch.LatchVisual = Obj("LatchGeo", latch.gameObject).transform;
        latch.BreechPivot = Obj("Breech", pgGo, 0f, 0f, -0.55f).transform;
        latch.BreechOpenLocalEuler = new Vector3(0f, 60f, 0f);
        var shell = Obj("Shell", pgGo, 0f, 0.04f, -0.5f).AddComponent<Pansarvarnsgevar_ShellEject>();
        pg.ShellInsertEject = shell;
        shell.PG = pg;
        shell.ChamberPoint_Back = Obj("Back", pgGo, 0f, 0f, -0.5f).transform;
        // The Forward point is 0.2 m ahead of Back, giving the shell's slide travel.
        shell.ChamberPoint_Forward = Obj("Forward", pgGo, 0f, 0f, -0.3f).transform;

        // A hammerless flare gun, a launcher with a sliding chamber, and a watch by Hand1's palm.
        var flare = Obj("FlareGun", null, 10f, 1f).AddComponent<BreakOpenFlareGun_NoHammerSafe>();
        flare.Chamber = Chamber(flare, 0.05f, FireArmRoundType.a26mm_Flare);
        GameObject rrGo = Obj("Recoilless", null, 12f, 1f);
        var slide = Obj("Slide", rrGo, 0f, 0.05f, -0.4f).AddComponent<DalteNo.ChamberShellInsertEject>();
        // A plain FVRFireArm is added to the recoilless root, because Chamber needs a firearm's
        // object to parent under and link to.
        slide.Chamber = Chamber(rrGo.AddComponent<FVRFireArm>(), -0.4f, FireArmRoundType.a40_46_Grenade);
        slide.ChamberPoint_Back = Obj("Back", rrGo, 0f, 0f, -0.4f).transform;
        slide.ChamberPoint_Forward = Obj("Forward", rrGo, 0f, 0f, -0.2f).transform;
        // The watch starts 5 cm above Hand1's origin at (0.3, 1, 0); the later check compares it
        // with Hand1's exact position.
        GameObject watchGo = Obj("Watch", null, 0.3f, 1.05f);
        var wrist = watchGo.AddComponent<WristAttachmentLite>();
        wrist.mainRig = watchGo.AddComponent<Rigidbody>();
        wrist.mainCol = watchGo.AddComponent<BoxCollider>();
        wrist.mainObj = watchGo.AddComponent<FVRPhysicalObject>();
        wrist.phys = Obj("Phys", watchGo);
        wrist.WatchGeo = Obj("WatchGeo", watchGo);
        wrist.posLeft = Obj("PosLeft", watchGo, -0.03f);
        wrist.posRight = Obj("PosRight", watchGo, 0.03f);
        wrist.posMiddle = Obj("PosMiddle", watchGo);
        wrist.grabInterface = Obj("Handle", watchGo).AddComponent<FVRInteractiveObject>();
        // The handle starts hidden, and its active state is printed at the end.
        wrist.grabInterface.gameObject.SetActive(false);

        // A radiation zone 6 m behind the player's head, and the view's overlay.
        Obj("RadiationZone", null, 0f, 1.6f, -6f).AddComponent<RadiationZone>();
        Obj("RadiationOverlay").AddComponent<RadiationOverlay>();

        // Unity holds off Awake on inactive objects until this point, so ClosedBoltWeapon.Awake,
        // for instance, finds Chamber set and adds it to FChambers.
        foreach (GameObject root in s_roots) root.SetActive(true);
        Step(10);

        // The scripted hand: grabs, touchpad presses, trigger pulls and button presses.
        Grab(carbine);
        Touchpad(-1f);
        Touchpad(1f);
        // The name is taken before the hand moves, for comparison after the bolt run.
        string onBolt = Held();
        // The hand goes to the rear stop for one frame, then to the forward stop for one frame.
        MoveHand(carbine.Bolt.Point_Bolt_Rear);
        Step(1);
        MoveHand(carbine.Bolt.Point_Bolt_Forward);
        Step(1);
        Print("FireAttachableFireSelector", $"part at {selector.localEulerAngles.y:F0} deg");
        Print("ClosedBoltQBFixed", $"hand onto the {onBolt}, then back onto the {Held()}");
        LetGo(carbine);
        Grab(rearGrip);
        Step(1);
        Print("AltGrip_Rear", $"pose override at {rearGrip.PoseOverride.position}, on RearPosePoint {rearGrip.PoseOverride.position == rearGrip.RearPosePoint.position}");
        LetGo(rearGrip);
        // Press only calls SimpleInteraction, so the 30 frames (a third of a second) that follow
        // let the result settle before it is read.
        Press(nv);
        Step(30);
        Print("PIPScopeVisionToggle", $"night vision {nv.PScope.enableNightvision}, button at {nv.ButtonGeo.localEulerAngles.z:F0} deg");

        // The dial steps AL to PRG; a tap on R ranges after the double-tap window.
        Press(dial);
        Step(10);
        Press(buttonR);
        // After the R press, Pull holds the trigger for 3 frames and releases it for 3; with the
        // 42 frames that follow, that is 48 frames, about 0.53 s.
        Pull(3);
        Step(42);
        Print("AdvanceLaserSightKnob", $"dial at {dial.ModeKnobMesh.localEulerAngles.z:F0} deg, mode {lrf.GetCurrentModeIndex()}, laser setting {laser.SettingsIndex}");
        Print("AdvanceLaserSightController", $"OLED {lrf.P1_CompassText.text} | {lrf.P1_ModeText.text} | {lrf.P1_RangeText.text} | {lrf.P1_ElevationText.text}");

        Grab(oicw);
        // Single mode fires once per Pull: the first frame at 1.0 fires and clears the re-arm
        // flag, the rest are blocked, and releasing to 0 re-arms the trigger.
        Touchpad(-1f);
        Pull(5);
        Touchpad(-1f);
        Touchpad(-1f);
        Pull(5);
        LetGo(oicw);
        Print("OICW", $"shots: rifle {Shots(oicw)} on Semi, launcher {Shots(gl)} on GL");
        // The chamber holds its own inactive copy of the round, and the projectile is read from
        // that copy's prefab field.
        BallisticProjectile grenade = gl.Chamber.GetRound().BallisticProjectilePrefab.GetComponent<BallisticProjectile>();
        Print("RangeFinderChamber", $"shows {ranger.rangedisplay.text}, grenade MaxRange {grenade.MaxRange:F1}");
        Press(cover);
        Step(10);
        Print("AttachableClosedBoltReceiverDustCoverTrigger", $"open {cover.m_isOpen}, cover at {cover.DustCoverGeo.localEulerAngles.z:F0} deg");

        Grab(rifle);
        Touchpad(-1f);
        Trigger(1f, 5);
        // The trigger angles are read while the trigger is still at 1.0, before the release.
        string pulled = $"{master.MainTriggerAnim.Trigger.localEulerAngles.x:F0}/{master.UnderbarrelTriggerAnim.Trigger.localEulerAngles.x:F0}";
        Trigger(0f, 5);
        LetGo(rifle);
        Print("FireFromMainHand", $"selector at {master.MasterSelector.localEulerAngles.z:F0} deg, triggers pulled to {pulled} deg; shots: underbarrel {Shots(ub)}, rifle {Shots(rifle)}");
        Grab(stabiliser);
        // The bipod is sampled before any frame runs with the stabiliser held.
        bool bipod = rifle.Bipod.IsBipodActive;
        Step(1);
        Print("RearStabilizerGrip", $"bipod active {bipod}, AltGrip {rifle.AltGrip.name}, then hand holds {Held()}");

        // A pull once the trigger has been up a frame, the safety; the latch pushed to unlock and
        // swung open; the shell slid in (which lets go), then out.
        Grab(pg);
        // A frame with the trigger at 0 passes before the first pull.
        Step(1);
        Pull(5);
        Touchpad(-1f);
        LetGo(pg);
        Grab(latch);
        // The hand offsets are in world axes from the latch: first 0.5 right, 0.3 down and 1
        // forward, then 1 right and 0.1 back.
        MoveHand(latch.transform, 0.5f, -0.3f, 1f);
        Step(1);
        MoveHand(latch.transform, 1f, -0.3f, -0.1f);
        Step(15);
        LetGo(latch);
        Step(5);
        Print("Pansarvarnsgevar_Launcher", $"shots {Shots(pg)}, safety lever at {pg.SafetyLever.localEulerAngles.x:F0} deg, chamber accessible {pg.Chamber.IsAccessible}");
        Print("Pansarvarnsgevar_Latch", $"{latch.LState}, breech at {latch.BreechPivot.localEulerAngles.y:F0} deg");
        Slide(shell, shell.ChamberPoint_Forward);
        string slidIn = shell.CSState + ", hand holds " + Held();
        // The slide lets go once the shell is in, so this Slide grabs it again before moving it.
        Slide(shell, shell.ChamberPoint_Forward);
        Slide(shell, shell.ChamberPoint_Back);
        Print("Pansarvarnsgevar_ShellEject", $"{slidIn}; then {shell.CSState}, chamber full {pg.Chamber.IsFull}, hand holds {Held()}");
        // Releases whatever the hand still holds after the slide.
        LetGo(s_hand.CurrentInteractable);

        Grab(flare);
        Pull(3);
        // The touchpad press falls between two three-frame pulls, so the printed shot count shows
        // the state before and after it.
        Touchpad(-1f);
        Pull(3);
        LetGo(flare);
        Print("BreakOpenFlareGun_NoHammerSafe", $"shots {Shots(flare)}, safety on {flare.SafetyOn}");

        Slide(slide, slide.ChamberPoint_Forward);
        // Slide grabs the part and holds it at the Forward point for 27 frames, then at Back for
        // 27 more.
        Slide(slide, slide.ChamberPoint_Back);
        Print("DalteNo.ChamberShellInsertEject", $"{slide.CSState}, chamber full {slide.Chamber.IsFull}, hand holds {Held()}");
        LetGo(s_hand.CurrentInteractable);

        // The watch is let go by Hand1's palm.
        Grab(wrist.mainObj);
        // The watch is held for 2 frames and left for 2 more before its state is read.
        Step(2);
        LetGo(wrist.mainObj);
        Step(2);
        Print("WristAttachmentLite", $"RightOn {wrist.RightOn}, at Hand1 {watchGo.transform.position == other.transform.position}, handle shown {wrist.grabInterface.gameObject.activeSelf}");

        // 90 frames add one simulated second before the health and the tint are read.
        Step(90);
        // GetComponentInChildren searches the head object and its active children and returns the
        // first MeshRenderer it finds.
        MeshRenderer quad = body.EyeCam.GetComponentInChildren<MeshRenderer>();
        Print("RadiationZone", $"health {body.Health:F1} after {Time.time:F1} s");
        Print("RadiationOverlay", $"tint shown {quad.enabled}, alpha {quad.material.color.a:F2}");
        return 0;
    }

    /// <summary>
    /// Makes a hand root at height 1 m with a Palm child at the hand's origin.
    /// </summary>
    private static FVRViveHand NewHand(string name, float x)
    {
        var hand = Obj(name, null, x, 1f).AddComponent<FVRViveHand>();
        hand.PalmTransform = Obj("Palm", hand.gameObject).transform;
        return hand;
    }

    /// <summary>
    /// A root stays inactive until the rigs are activated; a child sits under its parent.
    /// </summary>
    private static GameObject Obj(string name, GameObject parent = null, float x = 0f, float y = 0f, float z = 0f)
    {
        GameObject go = new GameObject(name);
        if (parent == null)
        {
            // Components added while it is inactive do not wake until Main activates the roots.
            go.SetActive(false);
            s_roots.Add(go);
        }
        else
        {
            // With worldPositionStays false, the position below is relative to the parent.
            go.transform.SetParent(parent.transform, false);
        }
        go.transform.localPosition = new Vector3(x, y, z);
        return go;
    }

    /// <summary>
    /// A chamber at local z, loaded with a live round whose projectile prefab is a separate object.
    /// </summary>
    private static FVRFireArmChamber Chamber(FVRFireArm firearm, float z, FireArmRoundType type)
    {
        // The chamber is a child of the firearm at local z, so a negative z places it behind the
        // firearm's origin.
        var chamber = Obj("Chamber", firearm.gameObject, 0f, 0f, z).AddComponent<FVRFireArmChamber>();
        chamber.Firearm = firearm;
        // The chained assignment gives the chamber and the firearm the same round type.
        chamber.RoundType = firearm.RoundType = type;
        GameObject go = new GameObject("Round");
        // The loose round is inactive and not in s_roots, so it never wakes; SetRound seats an
        // inactive copy of it under the chamber.
        go.SetActive(false);
        var round = go.AddComponent<FVRFireArmRound>();
        round.RoundType = type;
        round.BallisticProjectilePrefab = new GameObject("Projectile");
        // The projectile prefab stays inactive and is only read through GetComponent.
        round.BallisticProjectilePrefab.SetActive(false);
        round.BallisticProjectilePrefab.AddComponent<BallisticProjectile>();
        // A new round's IsSpent is false, so the chamber is live and its first Fire returns true.
        chamber.SetRound(round);
        return chamber;
    }

    private static Text Label(AdvanceLaserSightController lrf)
    {
        return Obj("Text", lrf.Page1_SolutionObject).AddComponent<Text>();
    }

    private static AdvanceLaserSightKnob Knob(GameObject unit, int role)
    {
        // Knobs for roles 0 to 3 sit at x = 0, 0.01, 0.02 and 0.03 m, all 3 cm up.
        var knob = Obj("Knob" + role, unit, 0.01f * role, 0.03f).AddComponent<AdvanceLaserSightKnob>();
        knob.Role = (AdvanceLaserSightKnob.ControlRole)role;
        return knob;
    }

    private static void Step(int frames)
    {
        // Each frame is 1/90 s, so 27 frames are 0.3 s and 90 frames are 1 s.
        for (int i = 0; i < frames; i++) Engine.Step(1f / 90f);
    }

    private static void MoveHand(Transform t, float x = 0f, float y = 0f, float z = 0f)
    {
        // This sets the world position directly, so any offset follows the world axes, not the
        // target's own axes.
        s_hand.transform.position = t.position + new Vector3(x, y, z);
    }

    private static void Grab(FVRInteractiveObject obj)
    {
        MoveHand(obj.transform);
        // The hand moves first, then the object begins the interaction, and the hand is forced to
        // hold it, so Held reports it right away.
        obj.BeginInteraction(s_hand);
        s_hand.ForceSetInteractable(obj);
    }

    /// <summary>
    /// Holds the slide (grabbing it if need be) with the hand at the point for 0.3 s.
    /// </summary>
    private static void Slide(FVRInteractiveObject slide, Transform point)
    {
        // The slide is grabbed only when not already held, which lets consecutive Slide calls keep
        // one grip.
        if (!slide.IsHeld) Grab(slide);
        MoveHand(point);
        Step(27);
    }

    private static void Press(FVRInteractiveObject obj)
    {
        MoveHand(obj.transform);
        obj.SimpleInteraction(s_hand);
    }

    private static void LetGo(FVRInteractiveObject obj)
    {
        s_hand.EndInteractionIfHeld(obj);
    }

    private static void Trigger(float value, int frames)
    {
        s_hand.Input.TriggerFloat = value;
        // The pressed flag uses 0.5, while firing uses TriggerFloat against 0.8 to fire and 0.4 to
        // re-arm, so 1 and 0 cross both thresholds.
        s_hand.Input.TriggerPressed = value > 0.5f;
        Step(frames);
    }

    private static void Pull(int frames)
    {
        // Pull holds the trigger at 1 for the given frames, then at 0 for as many again, so
        // Pull(5) takes 10 frames.
        Trigger(1f, frames);
        Trigger(0f, frames);
    }

    /// <summary>
    /// A one-frame press, left (-1) or right (1).
    /// </summary>
    private static void Touchpad(float x)
    {
        // Only x is set, so -1 presses the left side of the pad and 1 the right.
        s_hand.Input.TouchpadAxes = new Vector2(x, 0f);
        s_hand.Input.TouchpadDown = true;
        Step(1);
    }

    private static int Shots(FVRFireArm firearm)
    {
        // Counts the entries equal to this firearm, so it is 0 for a firearm that never fired.
        return s_shots.FindAll(f => f == firearm).Count;
    }

    private static string Held()
    {
        // When the hand holds nothing, this returns "nothing" rather than failing on a null
        // interactable.
        return s_hand.CurrentInteractable == null ? "nothing" : s_hand.CurrentInteractable.name;
    }

    private static void Print(string component, string shows)
    {
        Console.WriteLine(component + ": " + shows);
    }
}
