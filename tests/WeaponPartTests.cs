/*
 * Exercises weapon attachments and parts through a simulated host: each test builds a part's
 * GameObjects, grabs and releases them with Hand0 and Hand1, feeds touchpad, trigger and button
 * input, steps frames and then asserts poses, held state, sounds played and display text. Each
 * test wires the references a part needs by hand and activates the root only after wiring. Shared
 * helpers compare poses, read a transform's local Z angle and assemble the dust-cover receiver and
 * the scope vision buttons, which the tests reuse, in one case with references nulled.
 */
using System;
using FistVR;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class WeaponPartTests : HostTest
{
    /// <summary>
    /// A rifle the game reports not interactable while Locked is set.
    /// </summary>
    private class LockableRifle : FVRFireArm
    {
        public bool Locked;

        /// <summary>
        /// The stabilizer grip test toggles Locked to check that the grip's interactability follows
        /// its primary object's.
        /// </summary>
        public override bool IsInteractable()
        {
            return !Locked;
        }
    }

    /// <summary>
    /// Position uses Unity's Vector3 == operator, which tolerates tiny float differences; rotation
    /// is compared as the angle between the two quaternions, to one decimal place, so equal
    /// rotations with different signs still match.
    /// </summary>
    private static void AssertPose(Transform expected, Transform actual)
    {
        Assert.True(expected.position == actual.position, actual.position + " != " + expected.position);
        Assert.Equal(0f, Quaternion.Angle(expected.rotation, actual.rotation), 1);
    }

    /// <summary>
    /// localEulerAngles gives values in 0 to 360, so a closed cover must read 0 rather than a small
    /// negative angle.
    /// </summary>
    private static float AngleZ(Transform t)
    {
        return t.localEulerAngles.z;
    }

    [Fact]
    public void AltGripRearPoseFollowsRearPosePointWhileHeld()
    {
        GameObject gun = Obj("Gun");
        FVRPhysicalObject primary = gun.AddComponent<FVRPhysicalObject>();
        Transform rear = Obj("RearPose", gun, new Vector3(0f, 0.05f, -0.3f)).transform;
        rear.localRotation = Quaternion.Euler(10f, 20f, 0f);
        GameObject gripGo = Obj("Grip", gun, new Vector3(0f, 0f, -0.2f));
        AltGrip_Rear grip = gripGo.AddComponent<AltGrip_Rear>();
        grip.PrimaryObject = primary;
        grip.PoseOverride = Obj("Pose", gripGo).transform;
        grip.RearPosePoint = rear;
        gun.SetActive(true);
        Step();
        // Before any hand holds the grip, its override is still where it was created.
        Assert.False(rear.position == grip.PoseOverride.position);

        Grab(grip, Hand1);
        Step();
        AssertPose(rear, grip.PoseOverride);

        // Moving and rotating the rear point while the grip is held checks that the override keeps
        // tracking it frame by frame, not only once at grab time.
        rear.localPosition = new Vector3(0f, 0.1f, -0.4f);
        rear.localRotation = Quaternion.Euler(0f, 0f, 30f);
        Step();
        AssertPose(rear, grip.PoseOverride);
    }

    [Fact]
    public void QuickboltMovesTheHandToTheBoltAndBackOnceTheBoltIsForward()
    {
        // The bolt travels 0.2 m along Z; the hand starts level with its front stop.
        GameObject root = Obj("Rifle");
        // The root is 0.1 m behind the hand and the bolt's front stop is 0.1 m ahead of the root,
        // so the hand starts exactly at Point_Bolt_Forward; the rear stop is 0.2 m further back.
        root.transform.position = Hand0.transform.position - new Vector3(0f, 0f, 0.1f);
        ClosedBoltWeapon gun = root.AddComponent<ClosedBoltWeapon>();
        ClosedBolt bolt = Obj("Bolt", root, new Vector3(0f, 0.05f, 0.1f)).AddComponent<ClosedBolt>();
        bolt.Point_Bolt_Forward = Obj("BoltFwd", root, new Vector3(0f, 0.05f, 0.1f)).transform;
        bolt.Point_Bolt_Rear = Obj("BoltRear", root, new Vector3(0f, 0.05f, -0.1f)).transform;
        gun.Bolt = bolt;
        root.AddComponent<ClosedBoltQBFixed>().ClosedBoltWeapon = gun;
        root.SetActive(true);
        Grab(gun, Hand0);
        Step();

        // With the default bolt-action setting, a right touchpad press leaves the hand on the gun.
        Touchpad(Hand0, 1f, 0f);
        Assert.Same(gun, Hand0.CurrentInteractable);

        // Switching to Quickbolting makes the same press hand the grip over from the gun to the
        // bolt within the call, before any step.
        GM.Options.QuickbeltOptions.BoltActionModeSetting = QuickbeltOptions.BoltActionMode.Quickbolting;
        Touchpad(Hand0, 1f, 0f);
        Assert.False(gun.IsHeld);
        Assert.True(bolt.IsHeld);
        Assert.Same(Hand0, bolt.m_hand);
        Assert.Same(bolt, Hand0.CurrentInteractable);
        Step(3);
        Assert.Equal(ClosedBolt.BoltPos.Forward, bolt.CurPos);
        Assert.Same(bolt, Hand0.CurrentInteractable);
        // Pulling the hand 0.1 m back from the front stop is expected to bring the bolt to Rear
        // while the hand keeps it.
        Hand0.transform.position -= new Vector3(0f, 0f, 0.1f);
        Step();
        Assert.Equal(ClosedBolt.BoltPos.Rear, bolt.CurPos);
        Assert.Same(bolt, Hand0.CurrentInteractable);

        // Pushing 0.3 m forward takes the hand past the front stop; once the bolt is forward again
        // the hand is expected to return to the gun.
        Hand0.transform.position += new Vector3(0f, 0f, 0.3f);
        Step();
        Assert.Same(gun, Hand0.CurrentInteractable);
        Assert.True(gun.IsHeld);
        Assert.False(bolt.IsHeld);

        // In streamlined mode, a BY press on the other hand, Hand1, is expected to move Hand0 onto
        // the bolt again.
        Hand0.IsInStreamlinedMode = true;
        Hand1.Input.BYButtonDown = true;
        Step();
        Assert.Same(bolt, Hand0.CurrentInteractable);
    }

    /// <summary>
    /// Builds the receiver at Hand1's position so that a grab by Hand1 starts at the bolt; the bolt
    /// travels 0.1 m back and the cover opens to 90 degrees. The root is left inactive for the
    /// caller, and the bolt is returned through the out parameter so tests can grab it or null its
    /// Weapon.
    /// </summary>
    private AttachableClosedBoltReceiverDustCoverTrigger DustCover(out AttachableClosedBolt bolt)
    {
        GameObject root = Obj("Receiver");
        root.transform.position = Hand1.transform.position;
        AttachableClosedBoltWeapon weapon = root.AddComponent<AttachableClosedBoltWeapon>();
        bolt = Obj("Bolt", root).AddComponent<AttachableClosedBolt>();
        bolt.Weapon = weapon;
        bolt.Point_Bolt_Forward = Obj("BoltFwd", root).transform;
        bolt.Point_Bolt_Rear = Obj("BoltRear", root, new Vector3(0f, 0f, -0.1f)).transform;
        AttachableClosedBoltReceiverDustCoverTrigger cover = Obj("Cover", root, new Vector3(0f, 0.03f, 0f)).AddComponent<AttachableClosedBoltReceiverDustCoverTrigger>();
        cover.Bolt = bolt;
        cover.DustCoverGeo = Obj("CoverGeo", root).transform;
        cover.OpenRot = 90f;
        cover.AudEvent_CoverOpen = new AudioEvent();
        cover.AudEvent_CoverClose = new AudioEvent();
        return cover;
    }

    [Fact]
    public void DustCoverTogglesSwingsReopensWithTheBoltBackAndSnapsClosed()
    {
        AttachableClosedBolt bolt;
        AttachableClosedBoltReceiverDustCoverTrigger cover = DustCover(out bolt);
        Transform geo = cover.DustCoverGeo;
        cover.transform.parent.gameObject.SetActive(true);
        Step();

        // A press plays the open sound at once; the cover then swings over frames, partway (10 to
        // 80 degrees) after one step and at 90 after five.
        cover.SimpleInteraction(Hand0);
        Assert.Equal(1, Played(cover.AudEvent_CoverOpen));
        Step();
        Assert.InRange(AngleZ(geo), 10f, 80f);
        Step(4);
        Assert.Equal(90f, AngleZ(geo), 2);

        // A second press closes it, with the close sound, back to 0 within 12 steps.
        cover.SimpleInteraction(Hand0);
        Step(12);
        Assert.Equal(1, Played(cover.AudEvent_CoverClose));
        Assert.Equal(0f, AngleZ(geo), 2);

        // The bolt pulled back by the hand reopens the cover, and a press cannot keep it shut.
        Grab(bolt, Hand1);
        // Drawing the hand 0.08 m back takes the bolt to Rear, which opens the cover with a second
        // open sound.
        Hand1.transform.position += new Vector3(0f, 0f, -0.08f);
        Step(6);
        Assert.Equal(AttachableClosedBolt.BoltPos.Rear, bolt.CurPos);
        Assert.Equal(2, Played(cover.AudEvent_CoverOpen));
        Assert.Equal(90f, AngleZ(geo), 2);
        // Pressing while the bolt is back plays a close and then another open, leaving the cover
        // at 90.
        cover.SimpleInteraction(Hand0);
        Step(6);
        Assert.Equal(2, Played(cover.AudEvent_CoverClose));
        Assert.Equal(3, Played(cover.AudEvent_CoverOpen));
        Assert.Equal(90f, AngleZ(geo), 2);

        Hand1.transform.position += new Vector3(0f, 0f, 0.2f);
        Step();
        Assert.Equal(AttachableClosedBolt.BoltPos.Forward, bolt.CurPos);
        Transform newGeo = Obj("OtherSideGeo", cover.transform.parent.gameObject).transform;
        // Snapping a new side's geometry sets it to its closed angle of 10 at once, without a
        // close sound, and a later press opens it to that side's 100 degrees.
        cover.SnapToClosedForNewSide(newGeo, 10f, 100f);
        Assert.Equal(10f, AngleZ(newGeo), 2);
        Step(6);
        Assert.Equal(10f, AngleZ(newGeo), 2);
        Assert.Equal(2, Played(cover.AudEvent_CoverClose));
        cover.SimpleInteraction(Hand0);
        Step(6);
        Assert.Equal(100f, AngleZ(newGeo), 2);
    }

    [Fact]
    public void DustCoverSoundNeedsItsBoltAndTheBoltsWeapon()
    {
        AttachableClosedBolt bolt;
        AttachableClosedBoltReceiverDustCoverTrigger cover = DustCover(out bolt);
        // Nulling the bolt isolates the sound step, which reads the bolt and then its Weapon.
        cover.Bolt = null;
        cover.transform.parent.gameObject.SetActive(true);
        Step();

        // The state flips before the sound is reached, so the cover still swings, silently.
        Assert.Throws<NullReferenceException>(() => cover.SimpleInteraction(Hand0));
        Step(6);
        Assert.Equal(90f, AngleZ(cover.DustCoverGeo), 2);
        Assert.Empty(SM.Played);

        cover.Bolt = bolt;
        bolt.Weapon = null;
        // With the bolt back but its Weapon null, the press throws again, yet the cover still
        // closes to 0 with nothing played.
        Assert.Throws<NullReferenceException>(() => cover.SimpleInteraction(Hand0));
        Step(12);
        Assert.Equal(0f, AngleZ(cover.DustCoverGeo), 2);
        Assert.Empty(SM.Played);
    }

    [Fact]
    public void FireSelectorTogglesOnLeftPressOrByWhileTheParentIsHeld()
    {
        GameObject root = Obj("Gun");
        FVRPhysicalObject gun = root.AddComponent<FVRPhysicalObject>();
        Transform part = Obj("Selector", root).transform;
        part.localRotation = Quaternion.Euler(0f, 0f, 30f);
        FireAttachableFireSelector selector = part.gameObject.AddComponent<FireAttachableFireSelector>();
        // off is the selector's starting local rotation; on is that rotation composed with its
        // onRotation offset.
        Quaternion off = part.localRotation;
        Quaternion on = off * Quaternion.Euler(selector.onRotation);
        root.SetActive(true);
        Step();

        // A left press made before the grab must not flip the selector.
        Touchpad(Hand0, -0.5f, 0.3f);
        Grab(gun, Hand0);
        Step();
        Assert.Equal(0f, Quaternion.Angle(off, part.localRotation), 1);

        // Neither a right press nor a weak left press (x = -0.15) flips it; the firmer left press
        // at (-0.5, 0.3) does.
        Touchpad(Hand0, 0.5f, 0.5f);
        Touchpad(Hand0, -0.15f, 0f);
        Assert.Equal(0f, Quaternion.Angle(off, part.localRotation), 1);
        Touchpad(Hand0, -0.5f, 0.3f);
        Assert.Equal(0f, Quaternion.Angle(on, part.localRotation), 1);

        // In streamlined mode a BY press on the holding hand toggles it back off.
        Hand0.IsInStreamlinedMode = true;
        Hand0.Input.BYButtonDown = true;
        Step();
        Assert.Equal(0f, Quaternion.Angle(off, part.localRotation), 1);
    }

    [Fact]
    public void RangeFinderShowsTheRangeAndWritesItToTheChamberedProjectile()
    {
        GameObject root = Obj("RangeFinder");
        RangeFinderChamber rf = root.AddComponent<RangeFinderChamber>();
        rf.rangedisplay = Obj("Display", root).AddComponent<Text>();
        rf.lm = 1 << 8;
        rf.grip = Obj("Grip", root).AddComponent<FVRInteractiveObject>();
        rf.chamber = Obj("Chamber", root).AddComponent<FVRFireArmChamber>();
        rf.aperture = Obj("Aperture", root).transform;
        rf.bip = new AudioEvent();
        rf.bip2 = new AudioEvent();
        FVRFireArmRound round = Round();
        rf.chamber.SetRound(round);
        GameObject target = Obj("Target");
        // The target box is 1 m deep and centred at 251.2, so its near face is at 250.7 m, which
        // the display shows as "250".
        target.transform.position = new Vector3(0f, 0f, 251.2f);
        Box(target, Vector3.one, 8);
        root.SetActive(true);
        target.SetActive(true);
        Step();

        Grab(rf.grip, Hand0);
        Hand0.Input.TriggerFloat = 0.5f;
        Step();
        Assert.Equal("250", rf.rangedisplay.text);
        // A deactivated target means a miss, shown as "999", and reactivating it restores the
        // reading.
        target.SetActive(false);
        Step();
        Assert.Equal("999", rf.rangedisplay.text);
        target.SetActive(true);
        Step();
        Assert.Equal("250", rf.rangedisplay.text);
        // Off the mask the target is a miss too, and the last reading is not kept.
        target.layer = 0;
        Step();
        Assert.Equal("999", rf.rangedisplay.text);
        target.layer = 8;
        Step();

        // Easing the trigger from 0.5 down to 0.2 writes the range to the chambered round's
        // projectile; 251.7 is 1 m beyond the 250.7 m face. Each beep is expected to have played
        // exactly once over the whole test.
        Hand0.Input.TriggerFloat = 0.2f;
        Step();
        Assert.Equal(251.7f, round.BallisticProjectilePrefab.GetComponent<BallisticProjectile>().MaxRange, 3);
        Assert.Equal(1, Played(rf.bip));
        Assert.Equal(1, Played(rf.bip2));
    }

    [Fact]
    public void RearStabilizerGripFollowsThePrimaryFoldsTheBipodAndLetsGo()
    {
        GameObject root = Obj("Rifle");
        LockableRifle rifle = root.AddComponent<LockableRifle>();
        rifle.Bipod = Obj("Bipod", root).AddComponent<FVRFireArmBipod>();
        rifle.Bipod.IsBipodActive = true;
        RearStabilizerGrip grip = Obj("RearGrip", root, new Vector3(0f, 0f, -0.3f)).AddComponent<RearStabilizerGrip>();
        grip.PrimaryObject = rifle;
        root.SetActive(true);
        Step();

        // The grip's interactability tracks the rifle's IsInteractable override both ways.
        rifle.Locked = true;
        Assert.False(grip.IsInteractable());
        rifle.Locked = false;
        Assert.True(grip.IsInteractable());

        Grab(rifle, Hand0);
        // Taking the grip with the second hand while the rifle is held folds the deployed bipod
        // and registers the grip as the rifle's AltGrip.
        Grab(grip, Hand1);
        Assert.False(rifle.Bipod.IsBipodActive);
        Assert.Same(grip, rifle.AltGrip);

        // Let go of the primary while the game has it alt-held: the grip stays until that ends.
        rifle.IsAltHeld = true;
        Release(rifle, Hand0);
        Step(2);
        Assert.Same(grip, Hand1.CurrentInteractable);
        // Once the alt-held flag clears, the grip is dropped and Hand1 ends up holding nothing.
        rifle.IsAltHeld = false;
        Step();
        Assert.False(grip.IsHeld);
        Assert.Null(Hand1.CurrentInteractable);
    }

    [Fact]
    public void WristItemIsWornNearTheOtherPalmTakenOffByItsHandleAndFallsFree()
    {
        GameObject root = Obj("Watch");
        // The watch starts at Hand0, and the grab handle starts inactive, so it can only be used
        // once the watch is worn.
        root.transform.position = Hand0.transform.position;
        FVRPhysicalObject item = root.AddComponent<FVRPhysicalObject>();
        WristAttachmentLite wrist = root.AddComponent<WristAttachmentLite>();
        wrist.mainObj = item;
        wrist.mainRig = root.AddComponent<Rigidbody>();
        wrist.mainCol = Box(root, new Vector3(0.05f, 0.05f, 0.05f));
        wrist.phys = Obj("Phys", root);
        wrist.WatchGeo = Obj("Geo", root);
        wrist.posLeft = Obj("PosLeft", root, new Vector3(-0.02f, 0f, 0f));
        wrist.posRight = Obj("PosRight", root, new Vector3(0.02f, 0f, 0f));
        wrist.posMiddle = Obj("PosMiddle", root);
        GameObject handle = Obj("Handle", root);
        wrist.grabInterface = handle.AddComponent<FVRInteractiveObject>();
        handle.SetActive(false);
        wrist.watchQBSlot = Obj("Slot", root).AddComponent<FVRQuickBeltSlot>();
        GameObject mag = Obj("Mag", wrist.watchQBSlot.gameObject, new Vector3(0f, 0.1f, 0f));
        wrist.watchQBSlot.CurObject = mag.AddComponent<FVRPhysicalObject>();
        root.SetActive(true);
        Step();

        // Carried in Hands[0] to 0.05 m from Hands[1]'s palm and let go there.
        Grab(item, Hand0);
        Step();
        Hand0.transform.position = Hand1.PalmTransform.position + new Vector3(-0.05f, 0f, 0f);
        Step(2);
        // After release near Hand1's palm and a move of both hands, the watch is expected to sit
        // exactly on Hand1's position and rotation, with physics off: kinematic body, collider
        // disabled, phys object hidden, handle shown.
        Release(item, Hand0);
        Hand0.transform.position = new Vector3(-0.3f, 1f, 0f);
        Hand1.transform.position += new Vector3(0f, 0.2f, 0.1f);
        Hand1.transform.rotation = Quaternion.Euler(0f, 0f, 40f);
        Step(2);
        Assert.True(root.transform.position == Hand1.transform.position);
        Assert.Equal(0f, Quaternion.Angle(Hand1.transform.rotation, root.transform.rotation), 1);
        Assert.True(wrist.mainRig.isKinematic);
        Assert.False(wrist.mainCol.enabled);
        Assert.False(wrist.phys.activeSelf);
        Assert.True(handle.activeSelf);

        // Grabbing the handle puts the watch itself in Hand0 and hides the handle again.
        Grab(wrist.grabInterface, Hand0);
        Step();
        Assert.Same(item, Hand0.CurrentInteractable);
        Assert.True(item.IsHeld);
        Assert.False(handle.activeSelf);

        Hand0.transform.position += new Vector3(-0.5f, 0f, 0f);
        Step(2);
        // Released 0.5 m away from the wearing hand, the watch stays where it fell when Hand1
        // moves, and its rigidbody, collider and phys object are back on.
        Release(item, Hand0);
        Step();
        Vector3 dropped = root.transform.position;
        Hand1.transform.position += new Vector3(0f, 0.3f, 0f);
        Step(2);
        Assert.True(root.transform.position == dropped);
        Assert.False(wrist.mainRig.isKinematic);
        Assert.True(wrist.mainCol.enabled);
        Assert.True(wrist.phys.activeSelf);

        // Taken out of the watch's slot, the magazine is unparented where it is.
        Assert.True(mag.transform.IsChildOf(root.transform));
        Vector3 magPos = mag.transform.position;
        // Grabbing the slotted magazine is expected to clear its parent while leaving its world
        // position unchanged.
        Grab(wrist.watchQBSlot.CurObject, Hand1);
        Step();
        Assert.Null(mag.transform.parent);
        Assert.True(mag.transform.position == magPos);
    }

    /// <summary>
    /// Looks up PIPScope and PIPScopeController on the scope object, so both must be added before
    /// the call.
    /// </summary>
    private static PIPScopeVisionToggle VisionButton(GameObject scope, PIPScopeVisionToggle.VisionMode mode)
    {
        PIPScopeVisionToggle button = Obj(mode + "Button", scope).AddComponent<PIPScopeVisionToggle>();
        button.PScope = scope.GetComponent<PIPScope>();
        button.PScopeController = scope.GetComponent<PIPScopeController>();
        button.ButtonGeo = Obj("Geo", button.gameObject).transform;
        button.AudEvent_TurnOn = new AudioEvent();
        button.AudEvent_TurnOff = new AudioEvent();
        button.Mode = mode;
        return button;
    }

    [Fact]
    public void VisionTogglePressTurnsItsModeOnTheOtherOffAndAnimatesTheButton()
    {
        GameObject scope = Obj("Scope");
        PIPScope pip = scope.AddComponent<PIPScope>();
        scope.AddComponent<PIPScopeController>();
        PIPScopeVisionToggle night = VisionButton(scope, PIPScopeVisionToggle.VisionMode.NightVision);
        PIPScopeVisionToggle thermal = VisionButton(scope, PIPScopeVisionToggle.VisionMode.Thermal);
        scope.SetActive(true);
        Step();

        // Pressing the night-vision button turns night vision on and thermal off at once, within
        // the call.
        night.SimpleInteraction(Hand0);
        Assert.True(pip.enableNightvision);
        Assert.False(pip.enableThermal);
        // The button turns 45 degrees in 0.125 s and reaches 90 after 0.25 s, a rate of 360
        // degrees a second.
        Step(1, 0.125f);
        Assert.Equal(45f, AngleZ(night.ButtonGeo), 2);
        Step(1, 0.125f);
        Assert.Equal(90f, AngleZ(night.ButtonGeo), 2);

        // Pressing thermal switches the scope from night vision to thermal, and pressing it again
        // turns both off, with one turn-on and one turn-off sound.
        thermal.SimpleInteraction(Hand0);
        Assert.False(pip.enableNightvision);
        Assert.True(pip.enableThermal);
        thermal.SimpleInteraction(Hand0);
        Assert.False(pip.enableNightvision);
        Assert.False(pip.enableThermal);
        Assert.Equal(1, Played(thermal.AudEvent_TurnOn));
        Assert.Equal(1, Played(thermal.AudEvent_TurnOff));
    }

    [Fact]
    public void RadiationOverlayWaitsForTheEyeCameraThenFadesWithTheZone()
    {
        GameObject fx = Obj("Overlay");
        fx.AddComponent<RadiationOverlay>().EnablePulsing = false;
        fx.SetActive(true);
        // No MeshRenderer exists after four steps, two without a player and two with one but no
        // eye camera, so the overlay quad is only built once an eye camera appears.
        Step(2);
        GameObject player = Obj("Player");
        FVRPlayerBody body = player.AddComponent<FVRPlayerBody>();
        body.Head = Obj("Head", player).transform;
        player.SetActive(true);
        GM.CurrentPlayerBody = body;
        Step(2);
        Assert.Empty(UnityEngine.Object.FindObjectsOfType<MeshRenderer>());

        Camera cam = Obj("Eye", body.Head.gameObject).AddComponent<Camera>();
        cam.nearClipPlane = 0.1f;
        // Once EyeCam is set, the quad is placed under that camera at 0.12 m, 0.02 m past the 0.1
        // m near clip plane, and starts disabled.
        body.EyeCam = cam;
        Step();
        MeshRenderer quad = cam.GetComponentInChildren<MeshRenderer>();
        Assert.Equal(0.12f, quad.transform.localPosition.z, 4);
        Assert.False(quad.enabled);

        GameObject zone = Obj("Zone");
        zone.AddComponent<RadiationZone>();
        zone.SetActive(true);
        // With the head 5 m inside a default zone, alpha starts low (0.01 to 0.1) after one step
        // and settles at 0.2 after 21.
        body.Head.position = new Vector3(5f, 0f, 0f);
        Step();
        Assert.InRange(quad.material.color.a, 0.01f, 0.1f);
        Step(20);
        Assert.Equal(0.2f, quad.material.color.a, 4);
        Assert.True(quad.enabled);

        // Once the head is 50 m away, the alpha fades back near zero within 30 steps and the quad
        // is disabled again.
        body.Head.position = new Vector3(50f, 0f, 0f);
        Step(30);
        Assert.InRange(quad.material.color.a, 0f, 0.034f);
        Assert.False(quad.enabled);
    }
}
