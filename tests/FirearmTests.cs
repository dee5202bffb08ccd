/*
 * Drives firearm components through stepped frames by setting a simulated hand's trigger, touchpad
 * and button input, and checks shots, chamber contents and switch angles after each step. The gun
 * rigs cover a break-open flare gun, a hand-operated chamber slide, a master selector that routes
 * one trigger to a rifle or its underbarrel, and an OICW rifle with a grenade launcher. Each test
 * builds its gun from game objects with the helpers below, activates it, steps once, grabs it, and
 * then alternates input changes with Step calls. Shots are counted through the scene's
 * ShotFiredEvent, and switch positions are read back as whole-degree local Euler angles.
 */
using System.Collections.Generic;
using DalteNo;
using FistVR;
using UnityEngine;
using Xunit;

public class FirearmTests : HostTest
{
    /// <summary>
    /// Gets every firearm passed to ShotFiredEvent, in firing order. Shots filters it by gun, so a
    /// test with several guns can count each one, and Assert.Empty on the list means no gun has
    /// fired yet.
    /// </summary>
    private readonly List<FVRFireArm> m_shots = new List<FVRFireArm>();

    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with an empty shot list and
    /// its own player body on GM.
    /// </summary>
    public FirearmTests()
    {
        GM.CurrentSceneSettings.ShotFiredEvent += f => m_shots.Add(f);
        GM.CurrentPlayerBody = new GameObject("Player").AddComponent<FVRPlayerBody>();
    }

    private int Shots(FVRFireArm gun)
    {
        return m_shots.FindAll(f => f == gun).Count;
    }

    /// <summary>
    /// A chamber of gun under parent, holding a live round.
    /// </summary>
    private static FVRFireArmChamber Chamber(GameObject parent, FVRFireArm gun)
    {
        // The chamber starts full with an unspent round, so the first pull on a fresh gun can fire
        // without any loading step.
        FVRFireArmChamber chamber = Obj("Chamber", parent).AddComponent<FVRFireArmChamber>();
        chamber.Firearm = gun;
        chamber.SetRound(Round());
        return chamber;
    }

    /// <summary>
    /// The local Euler angle about axis (0 x, 1 y, 2 z), in whole degrees from -180 to 180.
    /// </summary>
    private static float Angle(Transform t, int axis)
    {
        Vector3 e = t.localEulerAngles;
        float a = axis == 0 ? e.x : axis == 1 ? e.y : e.z;
        // Rounding to whole degrees lets the exact comparisons in the tests hold despite small
        // float error. For example, a stored angle of 329.9998 becomes -30.0002 and then -30, and
        // 45.0001 becomes 45.
        return (float)System.Math.Round(a > 180f ? a - 360f : a);
    }

    /// <summary>
    /// Sets the hand's trigger pull and steps the frames.
    /// </summary>
    private static void Pull(FVRViveHand hand, float trigger, int frames = 1)
    {
        // The trigger value stays set after this call, so later Step calls keep the same pull
        // until the next Pull changes it.
        hand.Input.TriggerFloat = trigger;
        Step(frames);
    }

    /// <summary>
    /// Holds the trigger fully for the frames, seating a live round before each, since nothing
    /// feeds the chamber.
    /// </summary>
    private static void Hold(FVRViveHand hand, FVRFireArmChamber chamber, int frames)
    {
        for (int i = 0; i < frames; i++)
        {
            // A fresh round each frame means a full-auto mode can fire on every frame of the hold.
            // A Single mode fires at most once, because the trigger never drops.
            chamber.SetRound(Round());
            Pull(hand, 1f);
        }
    }

    private static void PressBY(FVRViveHand hand)
    {
        hand.Input.BYButtonDown = true;
        Step();
    }

    // ---------------------------------------------------------------------------------------
    // BreakOpenFlareGun_NoHammerSafe
    // ---------------------------------------------------------------------------------------

    private static BreakOpenFlareGun_NoHammerSafe FlareGun()
    {
        GameObject go = Obj("FlareGun");
        BreakOpenFlareGun_NoHammerSafe gun = go.AddComponent<BreakOpenFlareGun_NoHammerSafe>();
        // The object is not activated here; each test sets any extra fields first and then calls
        // SetActive(true) and Step before grabbing.
        gun.Chamber = Chamber(go, gun);
        gun.MuzzlePos = Obj("Muzzle", go).transform;
        return gun;
    }

    [Fact]
    public void FlareGunFiresOncePerPullUnlessSafeOrLatchOpen()
    {
        BreakOpenFlareGun_NoHammerSafe gun = FlareGun();
        gun.LatchVisual = Obj("Latch", gun.gameObject).transform;
        gun.gameObject.SetActive(true);
        Step();
        Grab(gun, Hand0);

        Pull(Hand0, 0.8f);
        Assert.Equal(1, Shots(gun));
        Assert.True(gun.Chamber.IsSpent);
        // Held with a fresh round: no second shot until the pull falls to 0.4.
        Hold(Hand0, gun.Chamber, 2);
        Pull(Hand0, 0.5f);
        Assert.Equal(1, Shots(gun));
        Assert.Equal(0, Played("TriggerReset"));
        // A pull of 0.5 does not re-arm the trigger, but 0.4 does and plays TriggerReset. After
        // that, 0.8 fires again.
        Pull(Hand0, 0.4f);
        Assert.Equal(1, Played("TriggerReset"));
        Pull(Hand0, 0.8f);
        Assert.Equal(2, Shots(gun));

        // The spent shell leaves one frame after the latch opens; an open latch blocks the pull.
        Pull(Hand0, 0f);
        // A Z angle of 31 degrees on the latch visual reads as open: the chamber empties two steps
        // later, and the full pull that follows gives no shot.
        gun.LatchVisual.localEulerAngles = new Vector3(0f, 0f, 31f);
        Step();
        Assert.True(gun.Chamber.IsFull);
        Step();
        Assert.False(gun.Chamber.IsFull);
        Hold(Hand0, gun.Chamber, 1);
        Assert.Equal(2, Shots(gun));

        // Latch closed: the safety toggled on by a left press blocks the pull.
        Pull(Hand0, 0f);
        gun.LatchVisual.localEulerAngles = Vector3.zero;
        Touchpad(Hand0, -1f, 0f);
        Pull(Hand0, 1f);
        Assert.Equal(2, Shots(gun));
        // No shot happened, so the round seated by the last Hold is still unspent.
        Assert.False(gun.Chamber.IsSpent);

        // Safety off, infinite ammo: the shot leaves the round unspent.
        Pull(Hand0, 0f);
        Touchpad(Hand0, -1f, 0f);
        // This test leaves the safety off after the second left press, so only the infinite-ammo
        // setting decides whether the round is used up.
        GM.CurrentSceneSettings.IsAmmoInfinite = true;
        Pull(Hand0, 1f);
        Assert.Equal(3, Shots(gun));
        Assert.False(gun.Chamber.IsSpent);
    }

    [Fact]
    public void FlareGunStreamlinedSafetyAltHoldAndCaselessRound()
    {
        BreakOpenFlareGun_NoHammerSafe gun = FlareGun();
        gun.SafetySelector = Obj("Safety", gun.gameObject).transform;
        // In streamlined mode a B/Y press toggles the safety, and the selector's X angle moves
        // between 0 and SafetyOnPosition.
        gun.SafetyOnPosition = 40f;
        FVRFireArmRound caseless = Round();
        caseless.IsCaseless = true;
        gun.Chamber.SetRound(caseless);
        gun.gameObject.SetActive(true);
        Step();
        Hand0.IsInStreamlinedMode = true;
        Grab(gun, Hand0);

        PressBY(Hand0);
        Assert.Equal(40f, Angle(gun.SafetySelector, 0));
        Pull(Hand0, 1f);
        Pull(Hand0, 0f);
        PressBY(Hand0);
        Assert.Equal(0f, Angle(gun.SafetySelector, 0));
        gun.IsAltHeld = true;
        Pull(Hand0, 1f);
        // Both the pull made while the safety was on and the pull made with alt held give no shot.
        Assert.Empty(m_shots);
        gun.IsAltHeld = false;
        // The trigger is still held at 1 from the earlier pull, so releasing alt is enough to fire
        // on the next frame, with no new pull. The caseless round then leaves the chamber empty
        // instead of spent.
        Step();
        Assert.Equal(1, Shots(gun));
        Assert.False(gun.Chamber.IsFull);
    }

    [Fact]
    public void FlareGunReadsLatchFromLatchObjectIsOpenOrItsRenderer()
    {
        BreakOpenFlareGun_NoHammerSafe gun = FlareGun();
        Pansarvarnsgevar_Latch latch = Obj("Latch", gun.gameObject).AddComponent<Pansarvarnsgevar_Latch>();
        gun.LatchObject = latch;
        BreakOpenFlareGun_NoHammerSafe other = FlareGun();
        other.LatchObject = Obj("Cover", other.gameObject).AddComponent<FVRInteractiveObject>();
        Transform mesh = Obj("Mesh", other.LatchObject.gameObject).transform;
        mesh.gameObject.AddComponent<MeshRenderer>();
        gun.gameObject.SetActive(true);
        other.gameObject.SetActive(true);
        Step();
        Grab(gun, Hand0);

        Pull(Hand0, 1f);
        Pull(Hand0, 0f);
        // The first pull, made with the latch closed, fired. Opening the latch through LState then
        // clears the chamber within two steps.
        latch.LState = Pansarvarnsgevar_Latch.PGLatchState.Open;
        Step(2);
        Assert.False(gun.Chamber.IsFull);
        gun.Chamber.SetRound(Round());
        Pull(Hand0, 1f);
        // The count stays at one: the reloaded round is not fired while LState is still Open.
        Assert.Equal(1, Shots(gun));

        // Without an IsOpen member the renderer under the latch object is turned; an open latch
        // leaves the trigger armed, so closing it with the trigger held fires.
        Release(gun, Hand0);
        Grab(other, Hand0);
        // This latch object has no IsOpen, so the gun reads its state from the angle of the
        // renderer's transform; 45 degrees on Z reads as open. The trigger is still at 1 from the
        // earlier pull.
        mesh.localEulerAngles = new Vector3(0f, 0f, 45f);
        Step();
        Assert.Equal(0, Shots(other));
        mesh.localEulerAngles = Vector3.zero;
        Step();
        Assert.Equal(1, Shots(other));
    }

    // ---------------------------------------------------------------------------------------
    // DalteNo.ChamberShellInsertEject
    // ---------------------------------------------------------------------------------------

    /// <summary>
    /// A closed-bolt gun at the origin whose chamber slides from z 0 (rear) to 0.2 (front).
    /// </summary>
    private static ChamberShellInsertEject ShellSlide()
    {
        GameObject go = Obj("Gun");
        ClosedBoltWeapon gun = go.AddComponent<ClosedBoltWeapon>();
        gun.FireSelector_Modes = new[] { new ClosedBoltWeapon.FireSelectorMode { ModeType = ClosedBoltWeapon.FireSelectorModeType.Single } };
        gun.Chamber = Chamber(go, gun);
        // The slide component sits on the chamber's own object, so its motion shows up as the
        // chamber transform's local Z, which the tests check against the Back (0) and Front
        // points.
        ChamberShellInsertEject slide = gun.Chamber.gameObject.AddComponent<ChamberShellInsertEject>();
        slide.Chamber = gun.Chamber;
        slide.ChamberPoint_Back = Obj("Back", go).transform;
        slide.ChamberPoint_Forward = Obj("Front", go, new Vector3(0f, 0f, 0.2f)).transform;
        return slide;
    }

    private static void SlideTo(FVRViveHand hand, float z)
    {
        // Twenty-five frames with the hand fixed at z is enough for the slide to follow. A target
        // past the front, such as 0.3, leaves the chamber at the front point of 0.2.
        hand.transform.position = new Vector3(0f, 0f, z);
        Step(25);
    }

    [Fact]
    public void ShellSlideEjectsIntoHandSeatsLooseRoundAndSnapsBackOnCaselessShot()
    {
        ChamberShellInsertEject slide = ShellSlide();
        slide.IsCaseless = true;
        slide.PostEjectLock = 1f;
        FVRFireArmChamber chamber = slide.Chamber;
        chamber.Firearm.gameObject.SetActive(true);
        Step();
        // The seated round is unspent, so the eject call leaves the chamber full.
        slide.TryEjectSpentRound();
        Assert.True(chamber.IsFull);

        // Slid to the front and let go; a shot from the caseless gun snaps it to the rear.
        Hand0.transform.position = Vector3.zero;
        Grab(slide, Hand0);
        SlideTo(Hand0, 0.3f);
        Assert.Equal(0.2f, chamber.transform.localPosition.z, 3);
        Release(slide, Hand0);
        Grab(chamber.Firearm, Hand1);
        Pull(Hand1, 1f);
        Assert.Equal(1, Shots(chamber.Firearm));
        Assert.Equal(0f, chamber.transform.localPosition.z, 3);
        Pull(Hand1, 0f);
        Release(chamber.Firearm, Hand1);

        // Held again: the spent round is thrown out, and a loose round at the front is seated once
        // the post-eject lock has run out, the loose object then destroyed.
        Grab(slide, Hand0);
        // The round was spent by the shot, so this eject call now empties the chamber.
        slide.TryEjectSpentRound();
        Assert.False(chamber.IsFull);
        FVRFireArmRound loose = Round();
        // The loose round lies 0.05 in front of the front point, where the slide can reach it.
        loose.transform.position = new Vector3(0f, 0f, 0.25f);
        loose.gameObject.SetActive(true);
        SlideTo(Hand0, 0.3f);
        // The slide is already at the front after these 25 frames, yet the round is not seated,
        // because the post-eject lock of 1 is still running. It is seated only after the 90
        // further frames below.
        Assert.False(chamber.IsFull);
        Step(90);
        Assert.True(chamber.IsFull);
        Assert.False(chamber.IsSpent);
        Assert.True(loose == null);

        // Slid back after more than 0.2 s held: the round goes into the hand.
        SlideTo(Hand0, 0f);
        FVRFireArmRound inHand = Hand0.CurrentInteractable as FVRFireArmRound;
        Assert.NotNull(inHand);
        Assert.True(inHand.IsHeld);
        Assert.False(chamber.IsFull);
    }

    [Fact]
    public void ShellSlideOnABreakActionIsGrabbableWhileItsHingeIsOpen()
    {
        GameObject go = Obj("BreakAction");
        BreakActionWeapon gun = go.AddComponent<BreakActionWeapon>();
        FVRFireArmChamber chamber = Chamber(go, gun);
        ChamberShellInsertEject slide = chamber.gameObject.AddComponent<ChamberShellInsertEject>();
        slide.Chamber = chamber;
        slide.ChamberPoint_Back = Obj("Back", go).transform;
        slide.ChamberPoint_Forward = Obj("Front", go, new Vector3(0f, 0f, 0.2f)).transform;
        go.SetActive(true);
        Step();
        Assert.False(slide.IsInteractable());
        gun.m_isLatched = false;
        Step();
        // IsInteractable follows m_isLatched from one step to the next: the slide can be grabbed
        // only while the hinge is unlatched.
        Assert.True(slide.IsInteractable());
        gun.m_isLatched = true;
        Step();
        Assert.False(slide.IsInteractable());
    }

    [Fact]
    public void ShellSlideKeepsRoundOnQuickPullAndSeatsTheNearestLooseRound()
    {
        ChamberShellInsertEject slide = ShellSlide();
        slide.ChamberPoint_Forward.localPosition = new Vector3(0f, 0f, 0.1f);
        // The sound event is set here only so that Played can count how often the shell-out sound
        // plays.
        slide.AudEvent_ShellOut = new AudioEvent();
        FVRFireArmChamber chamber = slide.Chamber;
        chamber.Firearm.gameObject.SetActive(true);
        Step();
        Hand0.transform.position = Vector3.zero;
        Grab(slide, Hand0);
        SlideTo(Hand0, 0.1f);
        Release(slide, Hand0);

        // Back to the rear 0.1 s after the grab: the sound plays, the round stays.
        Grab(slide, Hand0);
        SlideTo(Hand0, 0f);
        Assert.Equal(1, Played(slide.AudEvent_ShellOut));
        Assert.True(chamber.IsFull);
        // The hand still holds the slide, unlike the longer hold in the test above, where the
        // slide gives the round to the hand.
        Assert.Same(slide, Hand0.CurrentInteractable);

        // Two loose rounds within reach of the front: the nearer one is seated.
        FVRFireArmRound spent = Round();
        spent.IsSpent = true;
        chamber.SetRound(spent);
        // An explicitly spent round is seated and then ejected, so the chamber is empty before the
        // slide goes forward again.
        slide.TryEjectSpentRound();
        FVRFireArmRound near = Round();
        FVRFireArmRound far = Round();
        near.transform.position = new Vector3(0f, 0f, 0.12f);
        // With the front point at 0.1, the near round is 0.02 away and the far one 0.07. Only the
        // near one is seated and destroyed.
        far.transform.position = new Vector3(0f, 0f, 0.17f);
        near.gameObject.SetActive(true);
        far.gameObject.SetActive(true);
        SlideTo(Hand0, 0.1f);
        Step(30);
        Assert.True(chamber.IsFull);
        Assert.True(near == null);
        Assert.True(far != null);
    }

    // ---------------------------------------------------------------------------------------
    // FireFromMainHand
    // ---------------------------------------------------------------------------------------

    private static BoltActionRifle.FireSelectorMode MainMode(BoltActionRifle.FireSelectorModeType type, float pos)
    {
        return new BoltActionRifle.FireSelectorMode { ModeType = type, SelectorPosition = pos };
    }

    private static AttachableClosedBoltWeapon.FireSelectorMode UbMode(AttachableClosedBoltWeapon.FireSelectorModeType type, float pos)
    {
        return new AttachableClosedBoltWeapon.FireSelectorMode { ModeType = type, SelectorPosition = pos };
    }

    /// <summary>
    /// A rifle (Safe at 0, Single at 30 on its switch's X) with an underbarrel (Safe 0, Single 45,
    /// FullAuto 90), a master selector turned by 30 degrees per position on Z, and both triggers
    /// swinging 0 to 20 degrees on X.
    /// </summary>
    private static FireFromMainHand MasterSelector()
    {
        GameObject go = Obj("Rifle");
        BoltActionRifle rifle = go.AddComponent<BoltActionRifle>();
        rifle.FireSelector_Modes = new[] { MainMode(BoltActionRifle.FireSelectorModeType.Safe, 0f), MainMode(BoltActionRifle.FireSelectorModeType.Single, 30f) };
        rifle.FireSelector_Display = Obj("RifleSwitch", go).transform;
        rifle.Chamber = Chamber(go, rifle);
        rifle.BoltHandle = Obj("Bolt", go).AddComponent<BoltActionRifle_Handle>();
        GameObject mount = Obj("Underbarrel", go);
        AttachableClosedBoltWeapon ub = mount.AddComponent<AttachableClosedBoltWeapon>();
        ub.Attachment = mount.AddComponent<FVRFireArmAttachment>();
        ub.FireSelector_Modes = new[]
        {
            UbMode(AttachableClosedBoltWeapon.FireSelectorModeType.Safe, 0f),
            UbMode(AttachableClosedBoltWeapon.FireSelectorModeType.Single, 45f),
            UbMode(AttachableClosedBoltWeapon.FireSelectorModeType.FullAuto, 90f)
        };
        ub.FireSelectorSwitch = Obj("UbSwitch", mount).transform;
        ub.Chamber = Chamber(mount, ub);
        FireFromMainHand selector = go.AddComponent<FireFromMainHand>();
        selector.MainRifle = rifle;
        selector.Underbarrel = ub;
        selector.MasterSelector = Obj("Master", go).transform;
        // One rotation per master position, in steps of 30 degrees on Z. The test below shows that
        // position 0 is safe for both weapons, 1 routes the trigger to the underbarrel in Single,
        // 2 to the underbarrel in FullAuto, and 3 to the rifle in Single. A press at position 3
        // wraps back to 0.
        selector.MasterSelectorRotations = new[] { Vector3.zero, new Vector3(0f, 0f, 30f), new Vector3(0f, 0f, 60f), new Vector3(0f, 0f, 90f) };
        selector.MainTriggerAnim.Trigger = Obj("Trigger", go).transform;
        selector.MainTriggerAnim.RearwardValue = 20f;
        selector.UnderbarrelTriggerAnim.Trigger = Obj("UbTrigger", mount).transform;
        selector.UnderbarrelTriggerAnim.RearwardValue = 20f;
        return selector;
    }

    /// <summary>
    /// Master selector, rifle switch and underbarrel switch angles.
    /// </summary>
    private static float[] Switches(FireFromMainHand s)
    {
        return new[] { Angle(s.MasterSelector, 2), Angle(s.MainRifle.FireSelector_Display, 0), Angle(s.Underbarrel.FireSelectorSwitch, 0) };
    }

    [Fact]
    public void MasterSelectorStepsFourPositionsAndRoutesTheTrigger()
    {
        FireFromMainHand s = MasterSelector();
        BoltActionRifle rifle = s.MainRifle;
        AttachableClosedBoltWeapon ub = s.Underbarrel;
        s.gameObject.SetActive(true);
        Step();
        Grab(rifle, Hand0);
        Pull(Hand0, 0.5f);
        // Both trigger models follow the pull even in the safe position: 0.5 times a RearwardValue
        // of 20 gives 10 degrees.
        Assert.Equal(10f, Angle(s.MainTriggerAnim.Trigger, 0));
        Assert.Equal(10f, Angle(s.UnderbarrelTriggerAnim.Trigger, 0));
        Pull(Hand0, 1f);
        Assert.Empty(m_shots);

        Pull(Hand0, 0f);
        Touchpad(Hand0, -1f, 0f);
        Assert.Equal(new[] { 30f, 0f, 45f }, Switches(s));
        Hold(Hand0, ub.Chamber, 3);
        Assert.Equal(1, Shots(ub));

        Pull(Hand0, 0f);
        Touchpad(Hand0, -1f, 0f);
        Assert.Equal(new[] { 60f, 0f, 90f }, Switches(s));
        Hold(Hand0, ub.Chamber, 3);
        // FullAuto fires on each of the three held frames, adding three shots to the one from
        // Single for a total of four.
        Assert.Equal(4, Shots(ub));
        Assert.Equal(0, Shots(rifle));
        // Let go of the rifle, the hand lets go of the underbarrel too.
        Release(rifle, Hand0);
        Step();
        // Releasing the rifle and stepping once leaves the underbarrel's attachment no longer
        // held.
        Assert.False(ub.Attachment.IsHeld);
        Grab(rifle, Hand0);

        Pull(Hand0, 0f);
        Touchpad(Hand0, -1f, 0f);
        Assert.Equal(new[] { 90f, 30f, 0f }, Switches(s));
        // A round is loaded into the underbarrel to show that, in position 3, the trigger leaves
        // it alone: its count stays at four.
        ub.Chamber.SetRound(Round());
        Hold(Hand0, rifle.Chamber, 3);
        Assert.Equal(1, Shots(rifle));
        Assert.Equal(4, Shots(ub));

        // The selector stays put while the bolt handle is held or not forward.
        Pull(Hand0, 0f);
        Grab(rifle.BoltHandle, Hand1);
        Touchpad(Hand0, -1f, 0f);
        Release(rifle.BoltHandle, Hand1);
        rifle.CurBoltHandleState = BoltActionRifle_Handle.BoltActionHandleState.Rear;
        Touchpad(Hand0, -1f, 0f);
        // The first press is ignored while the bolt handle is held in Hand1, and the second while
        // the bolt state is Rear. Only with Forward does the press go through and wrap to position
        // 0.
        Assert.Equal(new[] { 90f, 30f, 0f }, Switches(s));
        rifle.CurBoltHandleState = BoltActionRifle_Handle.BoltActionHandleState.Forward;
        Touchpad(Hand0, -1f, 0f);
        Assert.Equal(new[] { 0f, 0f, 0f }, Switches(s));
    }

    [Fact]
    public void MasterSelectorDisablesItselfWithoutWeaponsOrModes()
    {
        FireFromMainHand[] rigs = { MasterSelector(), MasterSelector(), MasterSelector(), MasterSelector() };
        rigs[0].MainRifle = null;
        rigs[1].Underbarrel = null;
        rigs[2].MainRifle.FireSelector_Modes = new BoltActionRifle.FireSelectorMode[0];
        // The four rigs lack a rifle, an underbarrel, rifle modes (an empty array) and underbarrel
        // modes (null). Each one is disabled after the first step.
        rigs[3].Underbarrel.FireSelector_Modes = null;
        foreach (FireFromMainHand s in rigs) s.gameObject.SetActive(true);
        Step();

        foreach (FireFromMainHand s in rigs) Assert.False(s.enabled);
    }

    [Fact]
    public void ModeOverridesReplaceTheDefaultsAndShortArraysMeanAuto()
    {
        FireFromMainHand s = MasterSelector();
        // Entry i applies at master position i. For the rifle, -1 at position 0 keeps its default,
        // Safe, and 1 at position 1 selects its mode index 1, Single at 30. The underbarrel's 1 at
        // position 0 selects Single at 45. Positions past the end of either array keep the
        // defaults that the test above shows.
        s.MainModeOverrides = new[] { -1, 1 };
        s.UnderbarrelModeOverrides = new[] { 1 };
        s.gameObject.SetActive(true);
        Step();
        Assert.Equal(new[] { 0f, 0f, 45f }, Switches(s));

        // In Safe the underbarrel gets no input, whatever its mode.
        Grab(s.MainRifle, Hand0);
        Pull(Hand0, 1f);
        Assert.Empty(m_shots);
        Pull(Hand0, 0f);
        Touchpad(Hand0, -1f, 0f);
        Assert.Equal(new[] { 30f, 30f, 45f }, Switches(s));
        Pull(Hand0, 1f);
        Assert.Equal(1, Shots(s.MainRifle));
        // At position 1 the rifle override and the underbarrel default are both Single, so a
        // single pull fires each weapon once.
        Assert.Equal(1, Shots(s.Underbarrel));

        Pull(Hand0, 0f);
        Touchpad(Hand0, -1f, 0f);
        Touchpad(Hand0, -1f, 0f);
        Assert.Equal(new[] { 90f, 30f, 0f }, Switches(s));
    }

    // ---------------------------------------------------------------------------------------
    // OICW
    // ---------------------------------------------------------------------------------------

    private static OICW Oicw()
    {
        GameObject go = Obj("OICW");
        OICW rifle = go.AddComponent<OICW>();
        rifle.FireSelector_Modes = new[]
        {
            new ClosedBoltWeapon.FireSelectorMode { ModeType = ClosedBoltWeapon.FireSelectorModeType.Safe },
            new ClosedBoltWeapon.FireSelectorMode { ModeType = ClosedBoltWeapon.FireSelectorModeType.Single },
            new ClosedBoltWeapon.FireSelectorMode { ModeType = ClosedBoltWeapon.FireSelectorModeType.FullAuto }
        };
        rifle.Chamber = Chamber(go, rifle);
        rifle.Magazine = Obj("Magazine", go).AddComponent<FVRFireArmMagazine>();
        rifle.RifleSelectorSwitch = Obj("RifleSwitch", go).transform;
        // The rifle switch positions line up with the three modes (Safe, Single, FullAuto). The
        // launcher switch sits at 0, or at 90 when the launcher is selected.
        rifle.RifleSelectorPositions = new[] { 0f, 30f, 60f };
        rifle.GLSelectorSwitch = Obj("GLSwitch", go).transform;
        rifle.GLSelectorPositions = new[] { 0f, 90f };
        rifle.RifleSwitchSound = new AudioEvent();
        rifle.GLSwitchSound = new AudioEvent();
        GameObject launcher = Obj("GL", go);
        rifle.GL = launcher.AddComponent<AttachableClosedBoltWeapon>();
        rifle.GL.FireSelector_Modes = new[]
        {
            UbMode(AttachableClosedBoltWeapon.FireSelectorModeType.Safe, 0f),
            UbMode(AttachableClosedBoltWeapon.FireSelectorModeType.Single, 0f)
        };
        rifle.GL.Chamber = Chamber(launcher, rifle.GL);
        return rifle;
    }

    [Fact]
    public void OicwSelectorCyclesRifleModesAndLauncher()
    {
        OICW rifle = Oicw();
        rifle.gameObject.SetActive(true);
        Step();
        Hand0.IsInStreamlinedMode = true;
        Grab(rifle, Hand0);
        Pull(Hand0, 1f);
        Assert.Empty(m_shots);

        Pull(Hand0, 0f);
        PressBY(Hand0);
        Assert.Equal(30f, Angle(rifle.RifleSelectorSwitch, 2));
        Hold(Hand0, rifle.Chamber, 3);
        Assert.Equal(1, Shots(rifle));

        Pull(Hand0, 0f);
        PressBY(Hand0);
        // The third mode is full auto; the launcher switch stays at 0 until the next press.
        Assert.Equal(60f, Angle(rifle.RifleSelectorSwitch, 2));
        Assert.Equal(0f, Angle(rifle.GLSelectorSwitch, 2));
        PressBY(Hand0);
        Assert.Equal(0f, Angle(rifle.RifleSelectorSwitch, 2));
        Assert.Equal(90f, Angle(rifle.GLSelectorSwitch, 2));
        Hold(Hand0, rifle.GL.Chamber, 3);
        Assert.Equal(1, Shots(rifle.GL));
        Pull(Hand0, 0f);
        Hold(Hand0, rifle.GL.Chamber, 2);
        // The launcher fires once per pull: three held frames give one shot, and after a release
        // two more give a second.
        Assert.Equal(2, Shots(rifle.GL));
        Assert.Equal(1, Shots(rifle));

        Pull(Hand0, 0f);
        Hand0.IsInStreamlinedMode = false;
        FVRFireArmMagazine mag = rifle.Magazine;
        // A touchpad press down outside streamlined mode drops the magazine, clearing the rifle's
        // reference and unparenting it.
        Touchpad(Hand0, 0f, -1f);
        Assert.Null(rifle.Magazine);
        Assert.Null(mag.transform.parent);

        Hand0.IsInStreamlinedMode = true;
        PressBY(Hand0);
        Assert.Equal(0f, Angle(rifle.RifleSelectorSwitch, 2));
        Assert.Equal(0f, Angle(rifle.GLSelectorSwitch, 2));
        Pull(Hand0, 1f);
        // The next press wraps from the launcher back to Safe, with both switches at 0. The pull
        // then leaves the rifle's count at the one shot from before.
        Assert.Equal(1, Shots(rifle));
    }
    [Fact]
    public void OicwAutoFiresEveryFrameAndLauncherSoundMarksTheGLSteps()
    {
        OICW rifle = Oicw();
        rifle.gameObject.SetActive(true);
        Step();
        Grab(rifle, Hand0);
        Touchpad(Hand0, -1f, 0f);
        Touchpad(Hand0, -1f, 0f);
        Assert.Equal(60f, Angle(rifle.RifleSelectorSwitch, 2));
        Hold(Hand0, rifle.Chamber, 3);
        // Two left presses reach full auto at 60 degrees, which fires on each of the three held
        // frames.
        Assert.Equal(3, Shots(rifle));

        Pull(Hand0, 0f);
        Touchpad(Hand0, -1f, 0f);
        Touchpad(Hand0, -1f, 0f);
        Assert.Equal(2, Played(rifle.RifleSwitchSound));
        // Over the four presses, the two steps between rifle modes play RifleSwitchSound. The step
        // into the launcher position and the step out of it play GLSwitchSound.
        Assert.Equal(2, Played(rifle.GLSwitchSound));
    }
}
