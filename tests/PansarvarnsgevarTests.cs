/*
 * Builds a launcher with its chamber, tail latch and sliding shell in a constructor that xUnit
 * runs again for each test. The tests then check the latch's states as a held hand swings it, the
 * trigger, safety and their animated parts, and the shell that slides the chamber in and out. The
 * latch gates both the chamber's accessibility and whether the shell can be grabbed, so the firing
 * and sliding tests open it first. The helpers place a hand, grab through HostTest and run frames.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class PansarvarnsgevarTests : HostTest
{
    private readonly Pansarvarnsgevar_Launcher m_pg;
    private readonly Pansarvarnsgevar_Latch m_latch;
    private readonly Pansarvarnsgevar_ShellEject m_shell;
    private readonly FVRFireArmChamber m_chamber;

    /// <summary>
    /// The launcher at the origin, unrotated: chamber slide from z -0.3 (Out) to 0 (In), the tail
    /// latch at z -0.6 with its visual on a child, so its own axes stay put while it swings.
    /// </summary>
    public PansarvarnsgevarTests()
    {
        GameObject root = Obj("PG");
        // The Rigidbody lets the launcher set its centre of mass from COM, which the firing test
        // checks.
        root.AddComponent<Rigidbody>();
        m_pg = root.AddComponent<Pansarvarnsgevar_Launcher>();
        m_pg.COM = Obj("COM", root, new Vector3(0f, 0.05f, -0.2f)).transform;
        // The chamber starts at -0.3 on z, the Out end of its slide. Sliding it in should move it
        // to 0.
        m_chamber = Obj("Chamber", root, new Vector3(0f, 0f, -0.3f)).AddComponent<FVRFireArmChamber>();
        m_chamber.Firearm = m_pg;
        m_pg.Chamber = m_chamber;
        m_pg.Trigger = Obj("Trigger", root).transform;
        // In the default rotation mode these values are degrees about X. A full pull is expected
        // to read 20 and a half pull 10.
        m_pg.Trigger_RearwardValue = 20f;
        m_pg.SafetyLever = Obj("SafetyLever", root).transform;
        m_pg.SafetyOnValue = 45f;
        m_pg.MuzzlePos = Obj("Muzzle", root, new Vector3(0f, 0f, 1f)).transform;

        GameObject latch = Obj("Latch", root, new Vector3(0f, 0f, -0.6f));
        m_latch = latch.AddComponent<Pansarvarnsgevar_Latch>();
        m_latch.LatchVisual = Obj("LatchMesh", latch).transform;
        m_latch.BreechPivot = Obj("Breech", latch).transform;
        // An open breech is expected to read 60 degrees about z. A closed one should read 0.
        m_latch.BreechOpenLocalEuler = new Vector3(0f, 0f, 60f);
        m_latch.AudEvent_Open = new AudioEvent();
        m_latch.AudEvent_Close = new AudioEvent();
        m_pg.TailLatch = m_latch;

        GameObject shell = Obj("Shell", root);
        m_shell = shell.AddComponent<Pansarvarnsgevar_ShellEject>();
        m_shell.PG = m_pg;
        // The shell's back and forward points match the chamber's Out and In positions.
        m_shell.ChamberPoint_Back = Obj("Back", shell, new Vector3(0f, 0f, -0.3f)).transform;
        m_shell.ChamberPoint_Forward = Obj("Forward", shell).transform;
        m_shell.AudEvent_ShellIn = new AudioEvent();
        m_shell.AudEvent_ShellOut = new AudioEvent();
        m_pg.ShellInsertEject = m_shell;

        root.SetActive(true);
        // Activating the root wakes all the parts together. One frame lets them start up before
        // any test acts.
        Step();
    }

    /// <summary>
    /// Holds the latch with the hand at offset from the latch origin for a number of frames. With
    /// the latch's axes (main Y from Z, unlock X from Z), (1, y, 0) is a main angle of 90 whose
    /// unlock is 15 (clamped) for y below 0 and 0 for y above; (0, -0.3, 1) pushes the arm (16.7,
    /// clamped to 15) with a main angle of 0.
    /// </summary>
    private void Latch(FVRViveHand hand, Vector3 offset, int frames)
    {
        hand.transform.position = m_latch.transform.position + offset;
        // The latch is grabbed only once, so repeated calls move the same held interaction.
        if (hand.CurrentInteractable != m_latch) Grab(m_latch, hand);
        Step(frames);
    }

    private void OpenLatch()
    {
        // Per the Latch summary, this offset gives a main angle of 90 with the unlock at 15,
        // enough to open. The latch is then let go.
        Latch(Hand1, new Vector3(1f, -0.3f, 0f), 12);
        Release(m_latch, Hand1);
        Step();
    }

    /// <summary>
    /// Grabs the shell with Hand0 at launcher z and lets the slide run.
    /// </summary>
    private void Slide(float z)
    {
        Hand0.transform.position = new Vector3(0f, 0f, z);
        // The hand's z decides the outcome: ahead at 0.2 the chamber slides in, behind at -0.5 it
        // slides out.
        Grab(m_shell, Hand0);
        Step(35);
    }

    [Fact]
    public void LatchOpensOnlyAfterTheUnlockPushAndSnapsToTheNearerEnd()
    {
        Transform breech = m_latch.BreechPivot;
        // A full swing with no unlock push leaves the latch closed. The push alone sets the
        // visual's x to 15 but keeps the breech shut.
        Latch(Hand1, new Vector3(1f, 0.3f, 0f), 12);
        Assert.Equal(Pansarvarnsgevar_Latch.PGLatchState.Closed, m_latch.LState);
        Latch(Hand1, new Vector3(0f, -0.3f, 1f), 3);
        Assert.Equal(Pansarvarnsgevar_Latch.PGLatchState.Closed, m_latch.LState);
        Assert.Equal(0f, breech.localEulerAngles.z, 3);
        Assert.Equal(15f, m_latch.LatchVisual.localEulerAngles.x, 2);

        Latch(Hand1, new Vector3(1f, -0.3f, 0f), 12);
        Assert.True(m_latch.IsOpen());
        Assert.Equal(Pansarvarnsgevar_Latch.PGLatchState.Open, m_latch.LState);
        Assert.Equal(60f, breech.localEulerAngles.z, 2);
        Assert.Equal(1, Played(m_latch.AudEvent_Open));

        // Swung back to 60 degrees and let go: nearer the open end, so it swings open again.
        Latch(Hand1, new Vector3(Mathf.Sin(1.047f), 0f, Mathf.Cos(1.047f)), 6);
        Assert.Equal(Pansarvarnsgevar_Latch.PGLatchState.Middle, m_latch.LState);
        Release(m_latch, Hand1);
        Step(6);
        Assert.True(m_latch.IsOpen());
        Assert.Equal(2, Played(m_latch.AudEvent_Open));

        // At 30 degrees, nearer the closed end, the latch snaps shut on release and plays the
        // close sound once.
        Latch(Hand1, new Vector3(0.5f, 0f, 0.866f), 8);
        Release(m_latch, Hand1);
        Step(6);
        Assert.Equal(Pansarvarnsgevar_Latch.PGLatchState.Closed, m_latch.LState);
        Assert.Equal(0f, breech.localEulerAngles.z, 3);
        Assert.Equal(1, Played(m_latch.AudEvent_Close));
    }

    [Fact]
    public void LauncherFiresOncePerPullOffSafeWithTheChamberOpenOnlyWithTheLatch()
    {
        Assert.Contains(m_chamber, m_pg.GetChambers());
        Assert.Equal(m_pg.COM.localPosition, m_pg.GetComponent<Rigidbody>().centerOfMass);
        Assert.False(m_chamber.IsAccessible);
        OpenLatch();
        Assert.True(m_chamber.IsAccessible);

        int shots = 0;
        // Shots are counted through the scene's ShotFiredEvent, so only fired rounds add to the
        // count.
        GM.CurrentSceneSettings.ShotFiredEvent += f => shots++;
        m_chamber.SetRound(Round());
        Grab(m_pg, Hand0);
        Step();
        Hand0.Input.TriggerFloat = 1f;
        Step(3);
        Assert.Equal(1, shots);
        Assert.True(m_chamber.IsSpent);
        Assert.Equal(20f, m_pg.Trigger.localEulerAngles.x, 2);

        // Held, or eased only to 0.5, the trigger has not reset: the fresh round stays live.
        m_chamber.SetRound(Round());
        Step(3);
        Hand0.Input.TriggerFloat = 0.5f;
        Step();
        Assert.Equal(10f, m_pg.Trigger.localEulerAngles.x, 2);
        Hand0.Input.TriggerFloat = 1f;
        Step();
        Assert.Equal(1, shots);
        Hand0.Input.TriggerFloat = 0.3f;
        Step();
        Hand0.Input.TriggerFloat = 1f;
        Step();
        Assert.Equal(2, shots);

        // A touchpad left sets the safety, which turns its lever to 45. A full trigger cycle then
        // fires nothing and leaves the round live.
        Touchpad(Hand0, -1f, 0f);
        Assert.True(m_pg.SafetyOn);
        Assert.Equal(45f, m_pg.SafetyLever.localEulerAngles.x, 2);
        m_chamber.SetRound(Round());
        Hand0.Input.TriggerFloat = 0f;
        Step();
        Hand0.Input.TriggerFloat = 1f;
        Step(3);
        Assert.Equal(2, shots);
        Assert.False(m_chamber.IsSpent);
    }

    [Fact]
    public void TranslatedPartsKeepTheirRotationAndNoLeverLeavesTheLauncherAlone()
    {
        // In translation mode, the trigger moves 0.02 along Z and the safety, with no axis set
        // here, moves 0.01 along x. Their rotations stay at zero.
        m_pg.TriggerAnimateMode = Pansarvarnsgevar_Launcher.AnimateMode.Translation;
        m_pg.TriggerAxis = Pansarvarnsgevar_Launcher.Axis.Z;
        m_pg.Trigger_RearwardValue = 0.02f;
        m_pg.SafetyAnimateMode = Pansarvarnsgevar_Launcher.AnimateMode.Translation;
        m_pg.SafetyOnValue = 0.01f;
        Grab(m_pg, Hand0);
        Hand0.Input.TriggerFloat = 1f;
        Step();
        Touchpad(Hand0, -1f, 0f);
        Assert.Equal(0.02f, m_pg.Trigger.localPosition.z, 4);
        Assert.Equal(0.01f, m_pg.SafetyLever.localPosition.x, 4);
        Assert.Equal(Vector3.zero, m_pg.Trigger.localEulerAngles);
        Assert.Equal(Vector3.zero, m_pg.SafetyLever.localEulerAngles);

        // With no safety lever, the launcher's own pose is not touched.
        m_pg.SafetyAnimateMode = Pansarvarnsgevar_Launcher.AnimateMode.Rotation;
        // With the lever removed, the launcher's yaw of 30 set from outside is expected to survive
        // a frame.
        m_pg.SafetyLever = null;
        m_pg.transform.rotation = Quaternion.Euler(0f, 30f, 0f);
        Step();
        Assert.Equal(30f, m_pg.transform.localEulerAngles.y, 2);
    }

    [Fact]
    public void ShellSlidesOnlyWithTheLatchOpenEjectingBackIntoTheHand()
    {
        // With the latch closed, the shell cannot be interacted with.
        Assert.False(m_shell.IsInteractable());
        OpenLatch();
        Assert.True(m_shell.IsInteractable());

        // Sliding in ends the grab: the hand holds nothing, the chamber sits at 0, and the insert
        // sound plays once.
        Slide(0.2f);
        Assert.Null(Hand0.CurrentInteractable);
        Assert.False(m_shell.IsHeld);
        Assert.Equal(0f, m_chamber.transform.localPosition.z, 3);
        Assert.Equal(1, Played(m_shell.AudEvent_ShellIn));

        m_chamber.SetRound(Round());
        // A chambered round makes the auto eject run the slide back Out to -0.3, empty the chamber
        // and play the eject sound.
        m_shell.AutoEjectIfChambered();
        Step(3);
        Assert.False(m_chamber.IsFull);
        Assert.Equal(Pansarvarnsgevar_ShellEject.ChamberSlideState.Out, m_shell.CSState);
        Assert.Equal(-0.3f, m_chamber.transform.localPosition.z, 3);
        Assert.Equal(1, Played(m_shell.AudEvent_ShellOut));

        Slide(0.2f);
        m_chamber.SetRound(Round());
        // Pulling the loaded slide back leaves the round active and held in Hand0 and empties the
        // chamber.
        Slide(-0.5f);
        FVRFireArmRound round = Hand0.CurrentInteractable as FVRFireArmRound;
        Assert.NotNull(round);
        Assert.True(round.IsHeld);
        Assert.True(round.gameObject.activeInHierarchy);
        Assert.False(m_chamber.IsFull);
        Assert.Equal(2, Played(m_shell.AudEvent_ShellOut));
    }
}
