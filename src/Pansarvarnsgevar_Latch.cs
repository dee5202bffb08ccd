/*
 * Drives a breech latch from the direction of the hand relative to the latch. Two angles are
 * measured around configurable local axes: a small unlock angle and a main rotation angle. While
 * the latch is Closed, the main angle stays at the closed end until the unlock angle reaches
 * UnlockThreshold during the grab. FVRUpdate eases both angles toward their targets, classifies
 * Closed, Middle or Open, writes the latch rotation and blends the breech pivot between its closed
 * and open euler angles; LateUpdate writes the latch visual again. Release snaps the main angle to
 * the nearer end and drops the unlock.
 */
using FistVR;
using UnityEngine;

public class Pansarvarnsgevar_Latch : FVRInteractiveObject
{
    public enum State { Closed, Middle, Open }
    public enum PGLatchState { Closed, Middle, Open }

    /// <summary>
    /// Casts between the two enums by underlying value, so State and PGLatchState must keep the
    /// same member order.
    /// </summary>
    public PGLatchState LState
    {
        get { return (PGLatchState)m_state; }
        set { m_state = (State)value; }
    }


    /// <summary>
    ///  THINGS YOU HAVE THAT CAN AFFECT THIS SCRIPT:
    ///  - LatchVisual (Transform) - the mesh that should rotate, serialized so you can assign cannonlatch (or other) visual
    ///  - Axes: RotateAxis, RotateReferenceAxis, UnlockAxis, UnlockReferenceAxis
    ///  - Rot limits and speed: RotMin, RotMax, RotateSpeed, UnlockRotMin, UnlockRotMax, UnlockSpeed, UnlockThreshold
    ///  - Initial state: IsMinOpen
    ///  - Audio events: AudEvent_Open, AudEvent_Close
    ///  - Debug flag: DebugLatch
    /// </summary>
    public Transform LatchVisual; // assign cannonlatch transform in prefab
    public Transform BreechPivot;
    /// <summary>
    /// Breech pivot angles at fully closed and fully open; UpdateBreechPivot blends between them by
    /// latch progress.
    /// </summary>
    public Vector3 BreechClosedLocalEuler; // e.g. (0,0,0)
    public Vector3 BreechOpenLocalEuler;

    //members//
    public float RotMin = 0f;
    public float RotMax = 90f;

    // UNLOCK / push settings
    public float UnlockRotMin = 0f;        // minimal push angle for unlock arm
    public float UnlockRotMax = 15f;       // maximum push angle for unlock arm

    /// <summary>
    /// Also decides which end GetClosedRot returns and how FVRUpdate names the two ends.
    /// </summary>
    public bool IsMinOpen = false;         // true when min angle corresponds to Open

    // threshold to consider the unlock arm pushed hard enough (preconditions)
    public float UnlockThreshold = 10f;

    public float RotateSpeed = 900f;       // deg/sec actuator speed
    public float UnlockSpeed = 900f;       // deg/sec actuator speed for unlock DoF

    // axis selection
    public LatchAxis RotateAxis = LatchAxis.Y;
    /// <summary>
    /// Each pair gives the axis a rotation is measured around and the reference axis that means
    /// zero for GetSignedAngle.
    /// </summary>
    public LatchAxis RotateReferenceAxis = LatchAxis.Z;
    public LatchAxis UnlockAxis = LatchAxis.X;
    public LatchAxis UnlockReferenceAxis = LatchAxis.Z;

    public AudioEvent AudEvent_Open;
    public AudioEvent AudEvent_Close;

    public bool DebugLatch = false;

    // runtime values
    private State m_state = State.Closed;
    private float m_curRot;       // primary latch angle
    private float m_tarRot;

    private float m_curUnlockRot; // unlock arm angle
    private float m_tarUnlockRot;

    /// <summary>
    /// Set by UpdateInteraction once the unlock angle reaches UnlockThreshold; cleared on release
    /// and on every FVRUpdate call while Closed.
    /// </summary>
    private bool m_isUnlocked = false; // stateful unlock flag

    // base local euler captured at Awake (so we don't destroy mesh authoring)
    private Vector3 m_baseLocalEuler;

    /// <summary>
    /// Starts at the closed end with the unlock arm at rest, and stores the authored euler angles
    /// that ApplyLatchRotation and LateUpdate build on.
    /// </summary>
    protected void Awake()
    {
        base.Awake();
        m_curRot = GetClosedRot();
        m_tarRot = m_curRot;

        m_curUnlockRot = UnlockRotMin;
        m_tarUnlockRot = m_curUnlockRot;

        // capture the authored local euler of the visual (if present) or of the transform
        m_baseLocalEuler = (LatchVisual != null) ? LatchVisual.localEulerAngles : transform.localEulerAngles;

        if (DebugLatch)
            Debug.Log("[Pansarvarnsgevar_Latch] Awake - baseLocalEuler=" + m_baseLocalEuler + " LatchVisual=" + (LatchVisual == null ? "null" : LatchVisual.name));
    }

    public override bool IsInteractable()
    {
        bool r = base.IsInteractable();
        if (DebugLatch) Debug.Log("[Pansarvarnsgevar_Latch] IsInteractable -> " + r);
        return r;
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        Transform tf = base.transform;
        // Direction from the latch origin to the hand; both angles are taken from this one vector.
        Vector3 fromHand = hand.Input.Pos - base.transform.position;

        // compute unlock angle (if configured) and clamp
        float unlockAngle = GetSignedAngle(fromHand, GetAxisVector(UnlockReferenceAxis, tf), GetAxisVector(UnlockAxis, tf));
        // Default clamp is 0..15, so pushing past 15 degrees or to the negative side pins the arm
        // at an end.
        unlockAngle = Mathf.Clamp(unlockAngle, UnlockRotMin, UnlockRotMax);
        m_tarUnlockRot = unlockAngle;

        // compute primary rotation
        float primary = GetSignedAngle(fromHand, GetAxisVector(RotateReferenceAxis, tf), GetAxisVector(RotateAxis, tf));
        // With the default axis Y and reference Z, a hand straight out along the latch's right
        // gives +90, and a hand straight left gives -90, clamped to 0.
        primary = Mathf.Clamp(primary, RotMin, RotMax);

        if (DebugLatch)
        {
            Debug.Log("[Pansarvarnsgevar_Latch] UpdateInteraction unlock=" + unlockAngle + " rot=" + primary + " isUnlocked=" + m_isUnlocked + " state=" + m_state);
        }

        // ---- Precondition: if player wants to open (m_state == Closed) then require unlock arm pushed beyond threshold ----
        if (m_state == State.Closed && m_isUnlocked == false)
        {
            // With the default threshold of 10 and range 0..15, the arm must be pushed at least
            // two thirds of its travel.
            if (m_tarUnlockRot >= UnlockThreshold)
            {
                // register the unlock (just pushed the unlock arm)
                m_isUnlocked = true;
                if (DebugLatch) Debug.Log("[Pansarvarnsgevar_Latch] Unlocked by push");
                // allow transition away from closed (continue)
            }
            else
            {
                // not unlocked yet: snap/hold at closed and do not move to open state
                m_tarRot = GetClosedRot();
                // Returning here skips the main target below, holding the latch closed while the
                // unlock arm still follows the hand.
                return;
            }
        }

        // If unlocked (or not required), allow latch movement as normal
        m_tarRot = primary;
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);

        // decide final target based on closeness to min or max
        float distMin = Mathf.Abs(m_curRot - RotMin);
        float distMax = Mathf.Abs(m_curRot - RotMax);
        // A tie goes to RotMax; e.g. RotMin 0, RotMax 90, released at 40 → distMin 40 < distMax 50
        // → snaps to 0.
        m_tarRot = (distMin < distMax) ? RotMin : RotMax;

        // reset unlock when player lets go
        m_isUnlocked = false;
        m_tarUnlockRot = UnlockRotMin;

        if (DebugLatch) Debug.Log("[Pansarvarnsgevar_Latch] EndInteraction snapped to " + m_tarRot);
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // Keep unlock angle driven only by interaction; if latch closed and nobody is pushing, reset unlock
        if (m_state == State.Closed)
        {
            // Cleared on every call while Closed, so UpdateInteraction must register the unlock
            // again until the latch leaves Closed; the unlock arm rests only while nobody holds it.
            if (!IsHeld) m_tarUnlockRot = UnlockRotMin;
            m_isUnlocked = false;
        }

        // move both angles towards their targets
        if (Mathf.Abs(m_curRot - m_tarRot) > 0.001f || Mathf.Abs(m_curUnlockRot - m_tarUnlockRot) > 0.001f)
        {
            // At the default 900 degrees per second, a 90 degree swing takes 0.1 s.
            m_curRot = Mathf.MoveTowards(m_curRot, m_tarRot, Time.deltaTime * RotateSpeed);
            m_curUnlockRot = Mathf.MoveTowards(m_curUnlockRot, m_tarUnlockRot, Time.deltaTime * UnlockSpeed);

            ApplyLatchRotation();

            // determine state by comparing against min/max mapping
            float distMin = Mathf.Abs(m_curRot - RotMin);
            float distMax = Mathf.Abs(m_curRot - RotMax);

            // State is re-evaluated only while an angle is moving; being within 1 degree of an end
            // counts as that end.
            State oldState = m_state;
            if (distMin < 1f)
            {
                m_state = (!IsMinOpen) ? State.Closed : State.Open;
            }
            else if (distMax < 1f)
            {
                m_state = (!IsMinOpen) ? State.Open : State.Closed;
            }
            else
            {
                m_state = State.Middle;
            }

            if (m_state != oldState)
            {
                if (DebugLatch) Debug.Log("[Pansarvarnsgevar_Latch] State changed " + oldState + " -> " + m_state);

                if (m_state == State.Open)
                {
                    if (AudEvent_Open != null)
                    {
                        SM.PlayGenericSound(AudEvent_Open, transform.position);
                    }
                }
                else if (m_state == State.Closed)
                {
                    if (AudEvent_Close != null)
                    {
                        SM.PlayGenericSound(AudEvent_Close, transform.position);
                    }
                }
            }
        }

        // Runs on every call, moving or not, so the breech always follows the current angle.
        UpdateBreechPivot();
    }

    /// <summary>
    /// Overwrites, rather than adds to, the chosen components of the authored euler angles; when
    /// both axes are the same the angles are summed, e.g. 30 + 10 → 40. With no visual assigned,
    /// this object's own transform is rotated.
    /// </summary>
    private void ApplyLatchRotation()
    {
        // start from the captured base local euler (prevents authoring destruction)
        Vector3 outEuler = m_baseLocalEuler;

        // If the primary axis and unlock axis are the same, treat combined angle
        if (RotateAxis == UnlockAxis)
        {
            SetAxisValue(ref outEuler, RotateAxis, m_curRot + m_curUnlockRot);
        }
        else
        {
            // assign primary rotation and unlock rotation on their own axes
            SetAxisValue(ref outEuler, RotateAxis, m_curRot);
            SetAxisValue(ref outEuler, UnlockAxis, m_curUnlockRot);
        }

        Transform visual = (LatchVisual != null) ? LatchVisual : transform;
        visual.localRotation = Quaternion.Euler(outEuler);

        if (DebugLatch) Debug.Log("[Pansarvarnsgevar_Latch] Applied: " + outEuler + " -> " + (visual == null ? "null" : visual.name));
    }

    /// <summary>
    /// Repeats the same euler build each frame for LatchVisual only; with no visual it returns, and
    /// FVRUpdate is then the only writer of this object's rotation.
    /// </summary>
    private void LateUpdate()
    {
        // Force the visual rotation every frame after everything else might have set it
        if (LatchVisual == null) return;
        Vector3 outEuler = m_baseLocalEuler;
        if (RotateAxis == UnlockAxis) SetAxisValue(ref outEuler, RotateAxis, m_curRot + m_curUnlockRot);
        else { SetAxisValue(ref outEuler, RotateAxis, m_curRot); SetAxisValue(ref outEuler, UnlockAxis, m_curUnlockRot); }
        LatchVisual.localRotation = Quaternion.Euler(outEuler);
    }

    private void UpdateBreechPivot()
    {
        if (BreechPivot == null) return;

        // determine "open" angle based on orientation
        float openAngle = IsMinOpen ? RotMin : RotMax;
        // InverseLerp clamps to 0..1 and works with either end order; e.g. closed 0, open 90,
        // current 45 → t 0.5, so (0,0,0) to (60,0,0) gives (30,0,0). Each euler component is
        // interpolated as a plain number.
        float closedAngle = GetClosedRot();

        // normalize progress from closed → open
        float t = Mathf.InverseLerp(closedAngle, openAngle, m_curRot);

        // blend local euler from closed → open orientation
        Vector3 breechEuler = Vector3.Lerp(BreechClosedLocalEuler, BreechOpenLocalEuler, t);
        BreechPivot.localEulerAngles = breechEuler;
    }

    private float GetClosedRot()
    {
        // The closed end is always the one opposite the open end.
        return IsMinOpen ? RotMax : RotMin;
    }

    /// <summary>
    /// World direction of the chosen local axis of basis; any value other than X or Y maps to
    /// forward.
    /// </summary>
    private Vector3 GetAxisVector(LatchAxis axis, Transform basis)
    {
        switch (axis)
        {
            case LatchAxis.X: return basis.right;
            case LatchAxis.Y: return basis.up;
            default: return basis.forward;
        }
    }

    // Public getter for whether the latch is fully open
    public bool IsOpen()
    {
        // True only within 1 degree of the open end, as classified by the last FVRUpdate in which
        // an angle moved.
        return m_state == State.Open;
    }

    /// <summary>
    /// Overwrites one component of v in place; Z and any other value go to z.
    /// </summary>
    private void SetAxisValue(ref Vector3 v, LatchAxis axis, float value)
    {
        switch (axis)
        {
            case LatchAxis.X: v.x = value; break;
            case LatchAxis.Y: v.y = value; break;
            default: v.z = value; break;
        }
    }

    /// <summary>
    /// Projects from onto the plane perpendicular to axis, takes its unsigned angle to `to`, then
    /// signs it by the side of the plane through axis and `to`, giving -180..180. `to` is not
    /// projected, so it should be perpendicular to axis. If from lies along axis, the angle is 0.
    /// </summary>
    public float GetSignedAngle(Vector3 from, Vector3 to, Vector3 axis)
    {
        from = Vector3.ProjectOnPlane(from, axis).normalized;
        Vector3 cross = Vector3.Cross(axis, to);
        float sign = Mathf.Sign(Vector3.Dot(from, cross));
        float angle = Vector3.Angle(from, to);
        return angle * sign;
    }

    /// <summary>
    /// Selects a local axis; GetAxisVector and SetAxisValue treat Z as the fallback.
    /// </summary>
    public enum LatchAxis { X, Y, Z }
}
