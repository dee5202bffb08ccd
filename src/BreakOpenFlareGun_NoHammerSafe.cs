/*
 * Turns a break-open flare gun into a hammerless pistol that fires straight from the trigger, with
 * a toggleable safety and a trigger that must reset between shots. Each interaction frame,
 * UpdateInteraction toggles the safety from input and animates the trigger. It re-arms the reset
 * flag once the trigger falls to 0.4 or below, and fires once the trigger reaches 0.8 while
 * re-armed, with the safety off and the latch closed. FVRUpdate holds the safety selector pose and
 * watches for the latch going from closed to open, then ejects a spent shell one frame later.
 * Latch state comes from the LatchVisual angle measured against a base angle recorded in Awake, or
 * else from an IsOpen member of LatchObject found by reflection.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using FistVR;

public class BreakOpenFlareGun_NoHammerSafe : H3VRUtils.BreakOpenFlareGun
{
    /// <summary>
    /// Latest trigger pull read in UpdateInteraction, compared against the fire and reset
    /// thresholds.
    /// </summary>
    private float m_triggerFloat;

    [Header("Safety (ClosedBolt-style)")]
    public bool HasSafety = true;
    public Transform SafetySelector;
    public FVRPhysicalObject.Axis SafetyAxis = FVRPhysicalObject.Axis.X;
    public FVRPhysicalObject.InterpStyle SafetyInterpStyle = FVRPhysicalObject.InterpStyle.Rotation;
    /// <summary>
    /// Safety poses handed to SetAnimatedComponent, read according to SafetyInterpStyle along
    /// SafetyAxis.
    /// </summary>
    public float SafetyOffPosition = 0.0f;
    public float SafetyOnPosition = 1f;
    public bool SafetyOn = false;

    [Header("Auto‑eject on latch open")]
    public FVRInteractiveObject LatchObject;
    public Transform LatchVisual;
    public LatchAxisType LatchAxis = LatchAxisType.Z;
    /// <summary>
    /// Degrees the latch must turn away from its base angle to count as open; only the absolute
    /// value is used, so a negative setting behaves the same.
    /// </summary>
    public float LatchEjectAngleThreshold = 30f;
    public DalteNo.ChamberShellInsertEject.EjectAxisType EjectAxis
        = DalteNo.ChamberShellInsertEject.EjectAxisType.LocalBack;
    /// <summary>
    /// Only the magnitude is used: the shell spawns this far along the eject direction from the
    /// chamber.
    /// </summary>
    public float EjectOffset = 0.06f;
    /// <summary>
    /// z is speed along the eject direction (absolute value), y along the chamber's up, x along its
    /// right.
    /// </summary>
    public Vector3 EjectVelocity = new Vector3(0f, 0f, 0.12f);
    public Vector3 EjectAngular = Vector3.zero;

    /// <summary>
    /// Last frame's latch state, so ejection triggers only on the closed-to-open edge.
    /// </summary>
    private bool m_prevLatchOpen = false;
    /// <summary>
    /// Normalized latch angle captured in Awake and treated as the closed pose.
    /// </summary>
    private float m_latchBaseAngle = 0f;

    public enum LatchAxisType { X, Y, Z }

    private const float TriggerFiringThreshold = 0.8f; // trigger must be at least this pulled to allow fire
    private const float TriggerResetThreshold = 0.4f;  // trigger must be below this to be considered reset
    /// <summary>
    /// Starts true so the very first pull can fire.
    /// </summary>
    private bool m_hasTriggerReset = true;

    public override void Awake()
    {
        base.Awake();

        CocksOnOpen = false;     // keep from auto-cocking on open
        CanCockHammer = false;   // ensure player cannot hand-cock
        HasVisibleHammer = false;
        Hammer = null;           // avoid accidental hammer-based firing
        CanUnlatch = false;
        if (LatchVisual != null)
        {
            // The base angle is taken at spawn, so a latch that starts open would make its later
            // closed pose read as open.
            m_latchBaseAngle = NormalizeAngle(GetAxisAngle(LatchVisual.localEulerAngles, LatchAxis));
        }
        else if (LatchObject != null)
        {
            // When only LatchObject is set, a transform is looked up by reflection; if one is
            // found, every later latch check uses the angle test instead of IsOpen.
            Transform t = FindLatchVisualFromObject(LatchObject);
            if (t != null)
            {
                LatchVisual = t;
                m_latchBaseAngle = NormalizeAngle(GetAxisAngle(LatchVisual.localEulerAngles, LatchAxis));
            }
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        // While IsAltHeld is set, nothing below runs: no safety toggle, no trigger animation, no
        // re-arm, no firing.
        if (IsAltHeld) return;

        if (hand.IsInStreamlinedMode)
        {
            if (hand.Input.BYButtonDown)
            {
                if (HasSafety) ToggleSafety();
            }
        }
        else
        {
            Vector2 touch = hand.Input.TouchpadAxes;
            // A press counts only outside a 0.2 dead zone and within 45° of left; for example
            // (-0.5, 0.3) lies about 31° from left and toggles the safety.
            if (hand.Input.TouchpadDown && touch.magnitude > 0.2f)
            {
                if (Vector2.Angle(touch, Vector2.left) <= 45f)
                {
                    if (HasSafety) ToggleSafety();
                }
            }
        }

        // read trigger and animate
        m_triggerFloat = hand.Input.TriggerFloat;
        if (Trigger != null)
        {
            // Maps pull 0 to the forward rotation and 1 to the back rotation, so a 0.5 pull poses
            // the trigger halfway.
            float t = Mathf.Lerp(TriggerForwardBackRots.x, TriggerForwardBackRots.y, m_triggerFloat);
            Trigger.localEulerAngles = new Vector3(t, 0f, 0f);
        }

        // play reset sound when trigger released below threshold
        if (!m_hasTriggerReset && m_triggerFloat <= TriggerResetThreshold)
        {
            // Re-arming happens before the safety check, so the trigger can reset while the safety
            // is on.
            m_hasTriggerReset = true;
            PlayAudioEvent(FirearmAudioEventType.TriggerReset, 1f);
        }

        // If safety is on, don't fire.
        if (HasSafety && SafetyOn) return;

        // Only fire when trigger is pulled and reset has occurred (prevents accidental repeated fires when released early)
        if (m_triggerFloat >= TriggerFiringThreshold)
        {
            if (m_hasTriggerReset)
            {
                // An open latch blocks the shot but leaves the reset flag set, so the next pull
                // after closing can fire.
                if (!IsLatchOpen())
                {
                    // Cleared before firing, so holding the trigger gives one shot; the gap
                    // between 0.8 and 0.4 keeps small wobbles from refiring. It is cleared even
                    // when the chamber fires nothing, so a dry pull also needs a release.
                    m_hasTriggerReset = false;
                    FireWithoutHammer();
                }
            }
        }
    }

    /// <summary>
    /// Plays the selector sound and snaps the selector; FVRUpdate also reapplies this pose every
    /// frame.
    /// </summary>
    public void ToggleSafety()
    {
        if (!HasSafety) return;
        SafetyOn = !SafetyOn;
        PlayAudioEvent(FirearmAudioEventType.FireSelector, 1f);

        if (SafetySelector != null)
        {
            float target = SafetyOn ? SafetyOnPosition : SafetyOffPosition;
            SetAnimatedComponent(SafetySelector, target, SafetyInterpStyle, SafetyAxis);
        }
    }

    private void FireWithoutHammer()
    {
        if (Chamber == null)
        {
            // nothing to fire
            return;
        }

        // When Chamber.Fire reports failure, no projectile, smoke, sound, recoil or ammo change
        // follows.
        if (!Chamber.Fire())
        {
            return;
        }

        // Fire using the flare path
        try { Fire(Chamber, this.GetMuzzle(), true, 1f, -1f); }
        catch (Exception)
        {
            // Falls back to the parameterless Fire if the flare overload throws; a second failure
            // is ignored.
            try { Fire(); }
            catch { }
        }

        // visual polish
        this.FireMuzzleSmoke();
        try
        {
            if (Chamber != null && Chamber.GetRound() != null)
            {
                // The gunshot sound uses the player's current sound environment.
                PlayAudioGunShot(Chamber.GetRound(), GM.CurrentPlayerBody.GetCurrentSoundEnvironment(), 1f);
            }
        }
        catch { }

        // recoil
        try
        {
            bool isStabilized = this.IsTwoHandStabilized();
            bool hasFore = AltGrip != null;
            bool isBraced = this.IsShoulderStabilized();
            // Recoil gets the two-hand, foregrip and shoulder states with a null profile.
            try { this.Recoil(isStabilized, hasFore, isBraced, null, 1f); }
            catch { }
        }
        catch { }

        // ammo handling: mark spent / destroy / lock for infinite
        try
        {
            // With infinite ammo the chamber is marked unspent again, so the same round can fire
            // on the next pull.
            if (GM.CurrentSceneSettings.IsAmmoInfinite || GM.CurrentPlayerBody.IsInfiniteAmmo)
            {
                Chamber.IsSpent = false;
                Chamber.UpdateProxyDisplay();
            }
            else if (Chamber.GetRound() != null && Chamber.GetRound().IsCaseless)
            {
                Chamber.SetRound(null, false);
            }

            // Checked after the infinite-ammo branch, so this setting removes the round in every
            // case.
            if (this.DeletesCartridgeOnFire)
            {
                Chamber.SetRound(null, false);
            }
        }
        catch { }
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        if (HasSafety && SafetySelector != null)
        {
            float target = SafetyOn ? SafetyOnPosition : SafetyOffPosition;
            SetAnimatedComponent(SafetySelector, target, SafetyInterpStyle, SafetyAxis);
        }

        bool latchOpen = false;
        if (LatchVisual != null)
        {
            // Same test as IsLatchOpen, so keep them in step. Normalizing the difference handles
            // wrap: base -170 and current 170 differ by 340, which becomes -20, a delta of 20.
            float angle = NormalizeAngle(GetAxisAngle(LatchVisual.localEulerAngles, LatchAxis));
            float delta = Mathf.Abs(NormalizeAngle(angle - m_latchBaseAngle));
            latchOpen = delta >= Mathf.Abs(LatchEjectAngleThreshold);
        }
        else if (LatchObject != null)
        {
            // Tries an IsOpen property, then a field, then a parameterless method, each only if it
            // is bool-typed; a missing member or a throw leaves the latch closed.
            Type t = LatchObject.GetType();

            PropertyInfo p = t.GetProperty("IsOpen", BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.PropertyType == typeof(bool))
            {
                try { latchOpen = (bool)p.GetValue(LatchObject, null); }
                catch { latchOpen = false; }
            }
            else
            {
                FieldInfo f = t.GetField("IsOpen", BindingFlags.Public | BindingFlags.Instance);
                if (f != null && f.FieldType == typeof(bool))
                {
                    try { latchOpen = (bool)f.GetValue(LatchObject); }
                    catch { latchOpen = false; }
                }
                else
                {
                    MethodInfo m = t.GetMethod("IsOpen", BindingFlags.Public | BindingFlags.Instance);
                    if (m != null && m.ReturnType == typeof(bool) && m.GetParameters().Length == 0)
                    {
                        try { latchOpen = (bool)m.Invoke(LatchObject, null); }
                        catch { latchOpen = false; }
                    }
                }
            }
        }

        // If latch transitioned from closed -> open, defer ejection to next frame
        if (latchOpen && !m_prevLatchOpen)
        {
            // Fires only on the rising edge; holding the latch open does not start more
            // coroutines.
            StartCoroutine(DelayedEjectOneFrame());
        }

        m_prevLatchOpen = latchOpen;
    }

    private IEnumerator DelayedEjectOneFrame()
    {
        // Wait one frame so animations/flicker have applied
        yield return null;
        TryAutoEjectSpent();
    }

    private void TryAutoEjectSpent()
    {
        try
        {
            if (Chamber == null) return;

            // Only eject if there is a round and it's marked spent
            if (!Chamber.IsFull) return;
            // Ejects only a round that is present and spent, so a live round stays chambered when
            // the latch opens.
            if (!Chamber.IsSpent) return;

            Vector3 dir = GetEjectDirection(Chamber.transform, EjectAxis);
            // Example with LocalBack, EjectOffset 0.06 and EjectVelocity (0, 0, 0.12): the shell
            // appears 0.06 behind the chamber and moves back at 0.12.
            Vector3 pos = Chamber.transform.position + dir * Mathf.Abs(EjectOffset);
            Vector3 vel = dir * Mathf.Abs(EjectVelocity.z)
                         + Chamber.transform.up * EjectVelocity.y
                         + Chamber.transform.right * EjectVelocity.x;

            Chamber.EjectRound(pos, vel, EjectAngular, false);
        }
        catch (Exception) { /* swallow */ }
    }

    private Vector3 GetEjectDirection(Transform t, DalteNo.ChamberShellInsertEject.EjectAxisType axis)
    {
        switch (axis)
        {
            case DalteNo.ChamberShellInsertEject.EjectAxisType.LocalForward: return t.forward;
            case DalteNo.ChamberShellInsertEject.EjectAxisType.LocalBack: return -t.forward;
            case DalteNo.ChamberShellInsertEject.EjectAxisType.LocalRight: return t.right;
            case DalteNo.ChamberShellInsertEject.EjectAxisType.LocalLeft: return -t.right;
            case DalteNo.ChamberShellInsertEject.EjectAxisType.LocalUp: return t.up;
            // LocalDown and any unlisted value both return the chamber's down direction.
            case DalteNo.ChamberShellInsertEject.EjectAxisType.LocalDown:
            default: return -t.up;
        }
    }

    private float GetAxisAngle(Vector3 euler, LatchAxisType axis)
    {
        switch (axis)
        {
            case LatchAxisType.X: return euler.x;
            case LatchAxisType.Y: return euler.y;
            // Z and any unlisted value read the z Euler angle.
            case LatchAxisType.Z:
            default: return euler.z;
        }
    }

    /// <summary>
    /// Brings an angle into [-180, 180]; for example 350 becomes -10 and 540 becomes 180.
    /// </summary>
    private float NormalizeAngle(float a)
    {
        while (a > 180f) a -= 360f;
        while (a < -180f) a += 360f;
        return a;
    }

    private Transform FindLatchVisualFromObject(FVRInteractiveObject obj)
    {
        if (obj == null) return null;
        Type t = obj.GetType();

        // Names are tried in order, each as a field and then as a property. The first
        // Transform-typed member returns at once, even if its value is null, which skips the
        // renderer fallback.
        string[] candidates = new string[] { "LatchVisual", "LatchTransform", "DustCoverGeo", "DustCover", "Latch" };
        foreach (string name in candidates)
        {
            FieldInfo fi = t.GetField(name, BindingFlags.Public | BindingFlags.Instance);
            if (fi != null && fi.FieldType == typeof(Transform))
            {
                try { return (Transform)fi.GetValue(obj); } catch { }
            }

            PropertyInfo pi = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            if (pi != null && pi.PropertyType == typeof(Transform))
            {
                try { return (Transform)pi.GetValue(obj, null); } catch { }
            }
        }

        // fallback: first MeshRenderer under the object
        var mr = obj.GetComponentInChildren<MeshRenderer>();
        // GetComponentInChildren also checks the object itself before its children.
        if (mr != null) return mr.transform;

        var smr = obj.GetComponentInChildren<SkinnedMeshRenderer>();
        if (smr != null) return smr.transform;

        return null;
    }

    /// <summary>
    /// Called by UpdateInteraction to block firing; it makes the same angle or reflection decision
    /// as FVRUpdate, and without a LatchVisual or LatchObject it returns false.
    /// </summary>
    private bool IsLatchOpen()
    {
        bool open = false;
        if (LatchVisual != null)
        {
            float angle = NormalizeAngle(GetAxisAngle(LatchVisual.localEulerAngles, LatchAxis));
            float delta = Mathf.Abs(NormalizeAngle(angle - m_latchBaseAngle));
            open = delta >= Mathf.Abs(LatchEjectAngleThreshold);
        }
        else if (LatchObject != null)
        {
            Type t = LatchObject.GetType();

            PropertyInfo p = t.GetProperty("IsOpen", BindingFlags.Public | BindingFlags.Instance);
            if (p != null && p.PropertyType == typeof(bool))
            {
                try { open = (bool)p.GetValue(LatchObject, null); }
                catch { open = false; }
            }
            else
            {
                FieldInfo f = t.GetField("IsOpen", BindingFlags.Public | BindingFlags.Instance);
                if (f != null && f.FieldType == typeof(bool))
                {
                    try { open = (bool)f.GetValue(LatchObject); }
                    catch { open = false; }
                }
                else
                {
                    MethodInfo m = t.GetMethod("IsOpen", BindingFlags.Public | BindingFlags.Instance);
                    if (m != null && m.ReturnType == typeof(bool) && m.GetParameters().Length == 0)
                    {
                        try { open = (bool)m.Invoke(LatchObject, null); }
                        catch { open = false; }
                    }
                }
            }
        }

        return open;
    }
}
