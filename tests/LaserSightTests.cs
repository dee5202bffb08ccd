/*
 * Drives a laser sight unit mounted on a rifle through the host's hands and frame steps, and
 * checks what its controller writes to the screen labels, the laser's setting index and the played
 * sounds. Every test calls Rig first: it builds the rifle, the unit and a target, activates them
 * and runs 30 frames, and fills the fields that all later helpers read. The press helpers copy the
 * host: the hand is moved onto a knob, the trigger is pulled, SimpleInteraction is called, frames
 * run and the trigger is let go. The dial can also be turned by grabbing it and rolling the hand.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using FistVR;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Role = AdvanceLaserSightKnob.ControlRole;

public class LaserSightTests : HostTest
{
    /// <summary>
    /// Each sound gets its own AudioEvent so that Played(AudioEvent), which matches by ==, can
    /// count the range beep, the mode-change sound and the dial sound apart.
    /// </summary>
    private readonly AudioEvent m_beep = new AudioEvent();
    private readonly AudioEvent m_modeSound = new AudioEvent();
    private readonly AudioEvent m_knobSound = new AudioEvent();
    private FVRFireArm m_gun;
    private FVRFireArmAttachment m_unit;
    private AdvanceLaserSightController m_ctl;
    private LaserLightAttachment m_laser;
    private AdvanceLaserSightKnob m_dial;
    private AdvanceLaserSightKnob m_left;
    private AdvanceLaserSightKnob m_mid;
    private AdvanceLaserSightKnob m_right;
    private GameObject m_target;
    /// <summary>
    /// This is the projectile on the chambered round's prefab. The solver test lowers its
    /// MuzzleVelocityBase to see the hold and the TSR label change for a slower round.
    /// </summary>
    private BallisticProjectile m_bullet;

    /// <summary>
    /// A rifle with a live 7.62 round chambered, the unit mounted 6 cm over the bore, its laser,
    /// dial, three buttons and screen, and a target box on layer 8, the unit's raycast mask.
    /// </summary>
    private void Rig(int initialMode)
    {
        // The game-wide settings are set before the rifle is activated near the end of Rig, so the
        // unit's first frames already see realistic gravity, this curve and the round's display
        // data.
        GM.Options.SimulationOptions.BallisticGravityMode = SimulationOptions.GravityMode.Realistic;
        AM.BDCC = new AnimationCurve(new Keyframe(0f, 0.2f), new Keyframe(1f, 0.45f), new Keyframe(3f, 0.3f));
        FVRFireArmRoundDisplayData data = new FVRFireArmRoundDisplayData { DisplayName = "7.62x51mm" };
        data.Classes = new[] { new FVRFireArmRoundDisplayData.DisplayDataClass { Class = FireArmRoundClass.FMJ, Name = "FMJ" } };
        // The ammo label is built from this entry: the DisplayName plus the class name gives
        // "AMMO: 7.62x51mm FMJ".
        AM.SRoundDisplayDataDic[FireArmRoundType.a762_51_Nato] = data;

        GameObject gun = Obj("Rifle");
        m_gun = gun.AddComponent<FVRFireArm>();
        m_gun.RoundType = FireArmRoundType.a762_51_Nato;
        // "Marksman" is what the weapon label shows. With no mount, the label reads NO WPN
        // instead.
        m_gun.ObjectWrapper = new FVRObject { DisplayName = "Marksman" };
        m_gun.MuzzlePos = Obj("Muzzle", gun, new Vector3(0f, 0f, 0.6f)).transform;
        FVRFireArmChamber chamber = Obj("Chamber", gun, new Vector3(0f, 0f, 0.1f)).AddComponent<FVRFireArmChamber>();
        chamber.RoundType = m_gun.RoundType;
        chamber.Firearm = m_gun;
        FVRFireArmRound round = Round();
        // The projectile is looked up before SetRound, from the inactive prefab made by Round().
        m_bullet = round.BallisticProjectilePrefab.GetComponent<BallisticProjectile>();
        chamber.SetRound(round);
        m_gun.FChambers.Add(chamber);
        // The unit sits at the mount's origin, so the raycasts start 6 cm above the bore and 20 cm
        // ahead of the rifle's origin.
        FVRFireArmAttachmentMount mount = Obj("Mount", gun, new Vector3(0f, 0.06f, 0.2f)).AddComponent<FVRFireArmAttachmentMount>();
        mount.Parent = m_gun;

        GameObject unit = Obj("Unit", mount.gameObject);
        m_unit = unit.AddComponent<FVRFireArmAttachment>();
        // curMount is set by hand, with no mounting call. The solver test sets it to null to
        // unmount the unit.
        m_unit.curMount = mount;
        m_ctl = unit.AddComponent<AdvanceLaserSightController>();
        // Only layer 8 is hit, which is the layer Box gives the target. Deactivating the target
        // leaves nothing to hit, so the range reads INF.
        m_ctl.RaycastLayerMask = 1 << 8;
        m_ctl.InitialModeIndex = initialMode;
        m_ctl.AudEvent_RangeBeep = m_beep;
        m_ctl.AudEvent_ModeChange = m_modeSound;
        m_laser = Obj("Laser", unit).AddComponent<LaserLightAttachment>();
        m_laser.Attachment = m_unit;
        // Eight settings allow indices 0 to 7. A QuickLaserSettingIndex of 20 is expected to land
        // on 7.
        for (int i = 0; i < 8; i++) m_laser.Settings.Add(new LaserLightSetting());

        // The knobs sit at different places because Down moves Hand0 onto the chosen knob's
        // position before pressing.
        m_dial = Knob(unit, Role.ModeDial, new Vector3(0.03f, 0.02f, 0f));
        // KnobAngle reads this child's local z angle. The dial test expects it to ease from 105
        // toward 135 over several frames.
        m_dial.ModeKnobMesh = Obj("KnobMesh", m_dial.gameObject).transform;
        m_dial.AudEvent_Interact = m_knobSound;
        m_left = Knob(unit, Role.ButtonLeft, new Vector3(-0.02f, 0.03f, -0.05f));
        m_mid = Knob(unit, Role.ButtonMiddle, new Vector3(0f, 0.03f, -0.05f));
        m_right = Knob(unit, Role.ButtonRight, new Vector3(0.02f, 0.03f, -0.05f));

        m_ctl.ScreenCanvasObject = Obj("Canvas", unit);
        m_ctl.ScreenRoot = Obj("ScreenRoot", m_ctl.ScreenCanvasObject).AddComponent<RectTransform>();
        GameObject p1 = m_ctl.Page1_SolutionObject = Obj("Page1", m_ctl.ScreenRoot.gameObject);
        GameObject p2 = m_ctl.Page2_InfoObject = Obj("Page2", m_ctl.ScreenRoot.gameObject);
        // Each label sits on its own child under a page, so switching a page's activeSelf hides or
        // shows that page's labels together.
        m_ctl.P1_CompassText = Label(p1);
        m_ctl.P1_ModeText = Label(p1);
        m_ctl.P1_UnitsText = Label(p1);
        m_ctl.P1_ElevationText = Label(p1);
        m_ctl.P1_SecondaryText = Label(p1);
        m_ctl.P1_RangeText = Label(p1);
        m_ctl.P1_CantText = Label(p1);
        m_ctl.P2_PitchText = Label(p2);
        m_ctl.P2_TsrText = Label(p2);
        m_ctl.P2_CantText = Label(p2);
        m_ctl.P2_ModeText = Label(p2);
        m_ctl.P2_WeaponText = Label(p2);
        m_ctl.P2_AmmoText = Label(p2);
        m_ctl.P2_CompassText = Label(p2);
        m_ctl.P2_ZeroOrCoordsText = Label(p2);

        m_target = Obj("Target");
        Box(m_target, new Vector3(20f, 20f, 1f), 8);
        // Activating the rifle root wakes every component under it at once, as a loaded prefab
        // would. The target is its own root, so it is activated separately.
        gun.SetActive(true);
        m_target.SetActive(true);
        // The target first stands 1000 m out. The 30 frames, a third of a second at Dt, let the
        // unit start up before the test acts.
        Target(1000f);
        Step(30);
    }

    private static AdvanceLaserSightKnob Knob(GameObject unit, Role role, Vector3 pos)
    {
        AdvanceLaserSightKnob knob = Obj(role.ToString(), unit, pos).AddComponent<AdvanceLaserSightKnob>();
        knob.Role = role;
        return knob;
    }

    private static Text Label(GameObject page)
    {
        return Obj("Label", page).AddComponent<Text>();
    }

    /// <summary>
    /// Puts the target's near face the given distance ahead of the aperture.
    /// </summary>
    private void Target(float metres)
    {
        // The box is 1 m deep and centred on its position, so its near face lies half a metre
        // before the centre. For example, Target(150) puts the centre 150.5 m along the
        // controller's forward and the face at 150 m. The box is not rotated with the controller.
        m_target.transform.position = m_ctl.transform.position + m_ctl.transform.forward * (metres + 0.5f);
    }

    /// <summary>
    /// The hand at the control, the trigger pulled, and the press begun, as the host does it.
    /// </summary>
    private void Down(AdvanceLaserSightKnob knob)
    {
        // If the knob refuses interaction, the test fails here instead of at a later label check.
        Assert.True(knob.IsInteractable());
        Hand0.transform.position = knob.transform.position;
        Hand0.Input.TriggerPressed = true;
        Hand0.Input.TriggerFloat = 1f;
        // The trigger stays pulled after this call, so the controller sees a held press until Up
        // clears it.
        knob.SimpleInteraction(Hand0);
    }

    private void Up()
    {
        Hand0.Input.TriggerPressed = false;
        Hand0.Input.TriggerFloat = 0f;
        // One frame runs so the controller sees the release.
        Step();
    }

    private void Press(AdvanceLaserSightKnob knob, int frames = 1)
    {
        // A press lasts the given frames plus the frame stepped by Up.
        Down(knob);
        Step(frames);
        Up();
    }

    /// <summary>
    /// A tap and then the double-click window running out.
    /// </summary>
    private void Tap(AdvanceLaserSightKnob knob)
    {
        Press(knob);
        // The button test shows a single press still pending 20 frames after it and done 15 frames
        // later, so 35 frames lets the tap's action run.
        Step(35);
    }

    /// <summary>
    /// A simple interaction on the dial, as the host makes it, and one frame.
    /// </summary>
    private void Dial()
    {
        Assert.True(m_dial.IsInteractable());
        // Hand0 is not moved or triggered here. A dial press needs only the interaction call.
        m_dial.SimpleInteraction(Hand0);
        Step();
    }

    /// <summary>
    /// Grabs the dial, turns the hand to each angle about the dial's axis in turn, and lets go.
    /// </summary>
    private void Twist(params float[] degrees)
    {
        Assert.True(m_dial.IsInteractable());
        Grab(m_dial, Hand0);
        // Each angle is a roll about world Z, held for one frame.
        foreach (float d in degrees)
        {
            Hand0.transform.rotation = Quaternion.Euler(0f, 0f, d);
            Step();
        }
        Release(m_dial, Hand0);
        // The hand is set upright again so later helpers start from an unrotated hand.
        Hand0.transform.rotation = Quaternion.identity;
        Step();
    }

    private float Hold()
    {
        // Only a two-decimal hold ending in U parses here. For example, "E 2.15U" gives 2.15. A
        // failure shows the actual text.
        Match m = Regex.Match(m_ctl.P1_ElevationText.text, @"^E (\d+\.\d\d)U$");
        Assert.True(m.Success, m_ctl.P1_ElevationText.text);
        // The invariant culture reads "." as the decimal point whatever the machine's locale.
        return float.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
    }

    private float KnobAngle()
    {
        // Unity reports this angle between 0 and 360.
        return m_dial.ModeKnobMesh.localEulerAngles.z;
    }

    // J8
    [Fact]
    public void DialStepsByPressAndTwistClampsAtLastAndMeshEases()
    {
        // Index 8 is one below the last mode. One press steps to VH with both sounds. A second
        // press at the last mode changes nothing and plays nothing, which leaves SM.Played at two.
        Rig(8);
        Assert.Equal(105f, KnobAngle(), 2);

        Dial();
        Assert.Equal("VH", m_ctl.P1_ModeText.text);
        Assert.Equal(1, Played(m_modeSound));
        Assert.Equal(1, Played(m_knobSound));
        // One frame after the press, the mesh is between angles. Five frames later it has reached
        // 135, so it eases instead of snapping.
        Assert.InRange(KnobAngle(), 110f, 125f);
        Step(5);
        Assert.Equal(135f, KnobAngle(), 2);

        Dial();
        Assert.Equal("VH", m_ctl.P1_ModeText.text);
        Assert.Equal(2, SM.Played.Count);

        // A roll of -35 degrees steps the dial back one mode to VL and plays the dial sound a
        // second time.
        Twist(-35f);
        Assert.Equal("VL", m_ctl.P1_ModeText.text);
        Assert.Equal(2, Played(m_knobSound));
    }

    // J9
    [Fact]
    public void ButtonTapDoubleTapAndHoldRunTheirBindings()
    {
        Rig(5);
        // After a single middle press, page 1 is still shown 20 frames later while a second press
        // could still come. Fifteen frames after that, page 2 shows.
        Press(m_mid);
        Step(20);
        Assert.True(m_ctl.Page1_SolutionObject.activeSelf);
        Step(15);
        Assert.False(m_ctl.Page1_SolutionObject.activeSelf);
        Assert.True(m_ctl.Page2_InfoObject.activeSelf);
        Assert.Equal("ZERO: 100 M", m_ctl.P2_ZeroOrCoordsText.text);

        // A double middle press switches the units and keeps the page. For example, 100 m / 0.9144
        // = 109.4, shown as "109 Y".
        Press(m_mid);
        Press(m_mid);
        Step(40);
        Assert.True(m_ctl.Page2_InfoObject.activeSelf);
        Assert.Equal("ZERO: 109 Y", m_ctl.P2_ZeroOrCoordsText.text);

        // No rotation is expected after 40 held frames. The screen is expected to have turned 90
        // degrees once the press has lasted two frames more.
        Down(m_mid);
        Step(40);
        Assert.Equal(0f, m_ctl.ScreenRoot.localEulerAngles.z, 2);
        Step();
        Up();
        Assert.Equal(90f, m_ctl.ScreenRoot.localEulerAngles.z, 2);
        Assert.True(m_ctl.Page2_InfoObject.activeSelf);

        // Holding the left button shows setting 1 only while held. After release the laser is
        // expected back at 0.
        Down(m_left);
        Step(45);
        Assert.Equal(1, m_laser.SettingsIndex);
        Up();
        Step(40);
        Assert.Equal(0, m_laser.SettingsIndex);
    }

    // J10
    [Fact]
    public void RangefinderPulsesScansAndShowsMetresYardsOrInf()
    {
        Rig(5);
        Target(150f);
        // A tap takes one reading and beeps once. With the target deactivated, the next tap reads
        // INF.
        Tap(m_right);
        Assert.Equal("150 M", m_ctl.P1_RangeText.text);
        Assert.Equal(1, Played(m_beep));
        m_target.SetActive(false);
        Tap(m_right);
        Assert.Equal("INF", m_ctl.P1_RangeText.text);

        m_target.SetActive(true);
        Target(200f);
        // While the right button is held, the reading follows the target from 200 m to 250 m.
        // After release it stays at 250 m though the target moves to 300 m.
        Down(m_right);
        Step(45);
        Assert.Equal("200 M", m_ctl.P1_RangeText.text);
        Target(250f);
        Step(150);
        Assert.Equal("250 M", m_ctl.P1_RangeText.text);
        Up();
        Target(300f);
        Step(100);
        Assert.Equal("250 M", m_ctl.P1_RangeText.text);

        Target(150f);
        // After Dial moves the mode on from 5, readings come without any button, one per 0.11 s
        // frame. Twelve readings at 150 and five at 160 are expected to average to 155.
        Dial();
        Step(12, 0.11f);
        Target(160f);
        Step(5, 0.11f);
        Assert.Equal("155 M", m_ctl.P1_RangeText.text);
        Target(150f);
        Step(12, 0.11f);
        // A double middle press switches to yards. For example, 150 m / 0.9144 = 164.0, shown as
        // "164 Y".
        Press(m_mid);
        Press(m_mid);
        Assert.Equal("164 Y", m_ctl.P1_RangeText.text);
    }

    // J11
    [Fact]
    public void SensorsShowHeadingPitchAndCant()
    {
        Rig(5);
        // A yaw of 90 degrees reads "090 E". The following roll of 15 degrees changes only the
        // cant, and the heading reads north again.
        m_gun.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Step();
        Assert.Equal("090 E", m_ctl.P1_CompassText.text);
        Assert.Equal("CNT:0", m_ctl.P1_CantText.text);

        m_gun.transform.rotation = Quaternion.Euler(0f, 0f, 15f);
        Step();
        Assert.Equal("000 N", m_ctl.P1_CompassText.text);
        Assert.Equal("CNT:15", m_ctl.P1_CantText.text);

        // A negative rotation about X raises the muzzle in Unity, so -10 degrees reads as a +10
        // incline, on page 1 and on page 2.
        m_gun.transform.rotation = Quaternion.Euler(-10f, 90f, 0f);
        Step();
        Assert.Equal("INC +10", m_ctl.P1_SecondaryText.text);
        Tap(m_mid);
        Assert.Equal("PITCH: +10", m_ctl.P2_PitchText.text);
        Assert.Equal("HDG: 090 E", m_ctl.P2_CompassText.text);
    }

    // J12
    [Fact]
    public void SolverHoldsInMilThenMoaAndShowsWeaponAmmoAndZero()
    {
        Rig(5);
        Target(300f);
        Tap(m_right);
        Assert.Equal("MIL", m_ctl.P1_UnitsText.text);
        float mil = Hold();
        // This is a loose range check for a 300 m hold in mils. It is used as the baseline for the
        // MOA check.
        Assert.InRange(mil, 0.5f, 5f);

        Press(m_right);
        Press(m_right);
        Assert.Equal("MOA", m_ctl.P1_UnitsText.text);
        // One milliradian is about 3.44 minutes of angle, so the same hold in MOA should be about
        // 3.44 times the mil value.
        Assert.InRange(Hold() / mil, 3.41f, 3.47f);

        // The left button is rebound before the tap, so the later left tap steps the zero from 100
        // M to 200 M.
        m_ctl.LeftButtonShortAction = AdvanceLaserSightController.LrfButtonAction.CycleZeroDistance;
        Tap(m_mid);
        Assert.Matches(@"^TSR: \d+ M$", m_ctl.P2_TsrText.text);
        Assert.Equal("WEAPON: Marksman", m_ctl.P2_WeaponText.text);
        Assert.Equal("AMMO: 7.62x51mm FMJ", m_ctl.P2_AmmoText.text);
        Assert.Equal("ZERO: 100 M", m_ctl.P2_ZeroOrCoordsText.text);
        Tap(m_left);
        Assert.Equal("ZERO: 200 M", m_ctl.P2_ZeroOrCoordsText.text);

        // Without a mount, the weapon label falls back to NO WPN and TSR shows dashes.
        m_unit.curMount = null;
        Step();
        Assert.Equal("WEAPON: NO WPN", m_ctl.P2_WeaponText.text);
        Assert.Equal("TSR: --- M", m_ctl.P2_TsrText.text);
    }

    // J13
    [Fact]
    public void LaserFollowsTheDialBothWaysAndTheLaserButtons()
    {
        Rig(7);
        // The dial drives the laser (mode VL gives setting 1). Setting the laser's index from
        // outside drives the mode label back to VH.
        Dial();
        Assert.Equal(1, m_laser.SettingsIndex);
        Assert.Equal("VL", m_ctl.P1_ModeText.text);

        m_laser.SettingsIndex = 2;
        Step();
        Assert.Equal("VH", m_ctl.P1_ModeText.text);

        // A left tap sets index 0. A left double press then lands on 2 here.
        Tap(m_left);
        Assert.Equal(0, m_laser.SettingsIndex);
        Press(m_left);
        Press(m_left);
        Assert.Equal(2, m_laser.SettingsIndex);

        // With the right button bound to ToggleLaser, one tap turns the laser to index 0. The next
        // tap brings back index 2 and the VH label.
        m_ctl.RightButtonShortAction = AdvanceLaserSightController.LrfButtonAction.ToggleLaser;
        Tap(m_right);
        Assert.Equal(0, m_laser.SettingsIndex);
        Tap(m_right);
        Assert.Equal(2, m_laser.SettingsIndex);
        Assert.Equal("VH", m_ctl.P1_ModeText.text);
    }

    // J14
    [Fact]
    public void ScreenSleepsAfterTimeoutWakesOnTapButNotInOff()
    {
        Rig(6);
        m_ctl.SleepTimeoutSeconds = 1f;
        // Ninety frames at Dt make up one second, the timeout set just above.
        Step(90);
        Assert.False(m_ctl.ScreenCanvasObject.activeSelf);

        Tap(m_right);
        Assert.True(m_ctl.ScreenCanvasObject.activeSelf);
        // The screen is still awake 117 frames after the tap began, more than one second's 90
        // frames, so the timeout counts from a point later than the press. Ten frames later it
        // sleeps.
        Step(80);
        Assert.True(m_ctl.ScreenCanvasObject.activeSelf);
        Step(10);
        Assert.False(m_ctl.ScreenCanvasObject.activeSelf);

        // A button bound to ToggleSleep wakes the screen from its timeout, then sleeps it.
        m_ctl.MiddleButtonShortAction = AdvanceLaserSightController.LrfButtonAction.ToggleSleep;
        Tap(m_mid);
        Assert.True(m_ctl.ScreenCanvasObject.activeSelf);
        Tap(m_mid);
        Assert.False(m_ctl.ScreenCanvasObject.activeSelf);

        Tap(m_right);
        // The dial moves from mode 6 to OFF. In OFF the canvas stays hidden, and a right tap no
        // longer wakes it.
        Dial();
        Assert.Equal("OFF", m_ctl.P1_ModeText.text);
        Assert.False(m_ctl.ScreenCanvasObject.activeSelf);
        Tap(m_right);
        Assert.False(m_ctl.ScreenCanvasObject.activeSelf);
    }

    // J15
    [Fact]
    public void ShortcutsRunWhileTheUnitIsHeld()
    {
        Rig(5);
        Target(150f);
        // With the unit held by Hand1, in streamlined mode the AX button takes a range reading and
        // BY switches to page 2.
        Grab(m_unit, Hand1);
        Hand1.IsInStreamlinedMode = true;
        Hand1.Input.AXButtonDown = true;
        Step();
        Assert.Equal("150 M", m_ctl.P1_RangeText.text);
        Hand1.Input.BYButtonDown = true;
        Step();
        Assert.True(m_ctl.Page2_InfoObject.activeSelf);

        Hand1.IsInStreamlinedMode = false;
        // Outside streamlined mode, the touchpad's left and right turn the screen to 90 and back
        // to 0. Down shows page 1, and up takes a range reading.
        Touchpad(Hand1, -1f, 0f);
        Assert.Equal(90f, m_ctl.ScreenRoot.localEulerAngles.z, 2);
        Touchpad(Hand1, 1f, 0f);
        Assert.Equal(0f, m_ctl.ScreenRoot.localEulerAngles.z, 2);
        Touchpad(Hand1, 0f, -1f);
        Assert.True(m_ctl.Page1_SolutionObject.activeSelf);
        Target(200f);
        Touchpad(Hand1, 0f, 1f);
        Assert.Equal("200 M", m_ctl.P1_RangeText.text);
    }

    [Fact]
    public void ModeIndexClampsOutOfRangeAndWrapsOnlyWhenTheDialDoesNotClamp()
    {
        // Index 15 is clamped to the last mode, VH. With ClampDial off, a press at the last mode
        // wraps to DH, and a -35 degree twist wraps back to VH.
        Rig(15);
        Assert.Equal("VH", m_ctl.P1_ModeText.text);
        m_dial.ClampDial = false;
        Dial();
        Assert.Equal("DH", m_ctl.P1_ModeText.text);
        Twist(-35f);
        Assert.Equal("VH", m_ctl.P1_ModeText.text);

        m_dial.ClampDial = true;
        // With the dial clamped again, SetModeIndex(-3) lands on the first mode and 12 lands on
        // the last. The two-angle twist is expected to end on IH.
        m_ctl.SetModeIndex(-3, true);
        Assert.Equal("DH", m_ctl.P1_ModeText.text);
        Twist(-35f, -3f);
        Assert.Equal("IH", m_ctl.P1_ModeText.text);
        m_ctl.SetModeIndex(12, true);
        Assert.Equal("VH", m_ctl.P1_ModeText.text);
    }

    [Fact]
    public void RollingAverageOverwritesTheOldestSampleOnceFull()
    {
        Rig(5);
        m_ctl.RollingAverageSamples = 3;
        Target(150f);
        Dial();
        // With three samples, the average is 150. Then (150+150+160)/3 = 153.3 shows 153, and
        // (150+160+190)/3 = 166.7 shows 167. At last (160+190+100)/3 = 150, which shows the oldest
        // 150 was dropped.
        Step(3, 0.11f);
        Assert.Equal("150 M", m_ctl.P1_RangeText.text);
        Target(160f);
        Step(1, 0.11f);
        Assert.Equal("153 M", m_ctl.P1_RangeText.text);
        Target(190f);
        Step(1, 0.11f);
        Assert.Equal("167 M", m_ctl.P1_RangeText.text);
        Target(100f);
        Step(1, 0.11f);
        Assert.Equal("150 M", m_ctl.P1_RangeText.text);
    }

    [Fact]
    public void LaserIndexIsClampedToTheLaserSettingsAndNotTakenAsExternal()
    {
        Rig(5);
        // Index 20 is clamped to 7, the last of the eight settings. The mode label reads PRG five
        // frames later.
        m_ctl.QuickLaserSettingIndex = 20;
        Press(m_left);
        Press(m_left);
        Assert.Equal(7, m_laser.SettingsIndex);
        Step(5);
        Assert.Equal("PRG", m_ctl.P1_ModeText.text);
    }

    [Fact]
    public void SolverHoldsNothingAtTheZeroKeepsItUnderJitterAndSlowRoundsHaveZeroTsr()
    {
        Rig(5);
        Target(100f);
        // At the 100 m zero, the hold is expected to be 0.00 or 0.01 either way.
        Tap(m_right);
        Assert.Matches(@"^E 0\.0[01][UD]$", m_ctl.P1_ElevationText.text);
        Target(300f);
        Tap(m_right);
        string hold = m_ctl.P1_ElevationText.text;
        float first = Hold();
        // After the velocity drops to 600, a move of only 0.2 m keeps the old hold text. A move to
        // 301 m gives a hold more than one unit larger.
        m_bullet.MuzzleVelocityBase = 600f;
        Target(300.2f);
        Tap(m_right);
        Assert.Equal(hold, m_ctl.P1_ElevationText.text);
        Target(301f);
        Tap(m_right);
        Assert.True(Hold() > first + 1f);

        // With the projectile at 340, the page 2 TSR label is expected to read 0.00 M.
        m_bullet.MuzzleVelocityBase = 340f;
        Target(320f);
        Tap(m_right);
        Tap(m_mid);
        Assert.Equal("TSR: 0.00 M", m_ctl.P2_TsrText.text);
    }
}
