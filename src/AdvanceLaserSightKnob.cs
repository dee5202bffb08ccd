/*
 * Each instance acts as either a rotary mode dial or one of three tactile buttons, and all of them
 * drive one shared controller. The dial steps the controller's mode by one per simple interaction,
 * or from wrist twist that builds up while it is grabbed. Each frame it eases the knob mesh toward
 * the controller's angle for the active mode. A button press starts in SimpleInteraction, then
 * Update polls that same hand's trigger to tell a hold from a tap. When the controller reports a
 * double action for the role, a tap waits out a double-click window. Every recognized action ends
 * in the shared sound and haptic feedback.
 */
using UnityEngine;
using FistVR;

public class AdvanceLaserSightKnob : FVRInteractiveObject
{
    public enum ControlRole
    {
        ModeDial,
        ButtonLeft,
        ButtonMiddle,
        ButtonRight
    }

    [Header("Controller Link")]
    [Tooltip("Reference to the AdvanceLaserSightController on the unit. Auto-detected in parent if empty.")]
    public AdvanceLaserSightController Controller;

    [Header("Mode Dial Mechanics (When Role = ModeDial)")]
    [Tooltip("Optional visual knob transform rotated to match the active ModeEntry.KnobAngle.")]
    public Transform ModeKnobMesh;
    [Tooltip("Optional non-rotating parent transform used as a stable hand-tracking plane. Defaults to transform.parent.")]
    public Transform DialAxisReference;

    [Header("Tactile Button Mechanics (When Role = Button)")]
    [Tooltip("Optional visual button mesh depressed along ButtonPressedOffset when pressed.")]
    public Transform ButtonMesh;

    [Header("Audio (H3VR Native)")]
    [Tooltip("Optional AudioEvent played via SM.PlayGenericSound when clicking or turning this control.")]
    public AudioEvent AudEvent_Interact;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("Specifies whether this collider acts as the rotary ModeDial or one of the tactile L/M/R buttons.")]
    public ControlRole Role = ControlRole.ModeDial;

    [Tooltip("Allows interaction even when the parent attachment is not currently mounted or held.")]
    public bool ForceAlwaysInteractable = false;

    [Tooltip("Local rotation axis of the ModeKnobMesh.")]
    public FVRPhysicalObject.Axis DialRotationAxis = FVRPhysicalObject.Axis.Z;

    [Tooltip("Inverts the physical wrist-rotation direction if the knob turns opposite to your hand.")]
    public bool InvertRotation = false;

    [Tooltip("Speed at which ModeKnobMesh interpolates toward its target angle. High values (e.g. 100+) feel near-instant.")]
    public float KnobSwitchSpeed = 100f;

    [Tooltip("Wrist rotation in degrees required to step one dial mode. Negative reverses direction.")]
    public float RotationMagnitudePerOption = 30f;

    [Tooltip("Clamps the dial at the first and last mode when true, or loops continuously when false.")]
    public bool ClampDial = true;

    [Tooltip("Local position offset applied to ButtonMesh while held down.")]
    public Vector3 ButtonPressedOffset = new Vector3(0f, -0.002f, 0f);

    [Tooltip("Interpolation speed for button press travel.")]
    public float ButtonAnimSpeed = 20f;

    [Tooltip("Duration in seconds a button must be held with the trigger to trigger its Hold action instead of a tap.")]
    public float HoldThresholdSeconds = 0.45f;

    [Tooltip("Maximum time in seconds between two trigger taps to trigger a Double-Click when a DoubleAction is assigned.")]
    public float DoubleClickWindowSeconds = 0.35f;

    /// <summary>
    /// The hand's right vector from the previous frame, projected onto the dial plane; the next
    /// frame measures its signed angle against it.
    /// </summary>
    private Vector3 _lastHandRight = Vector3.zero;
    /// <summary>
    /// Degrees of twist not yet used up by a mode step. It is zeroed when a grab begins and when
    /// the dial is clamped at an end.
    /// </summary>
    private float _curRot;
    private float _currentKnobAngle;
    private bool _hasInitializedKnob = false;

    private Vector3 _buttonRestLocalPos;
    private bool _hasCachedButtonPos = false;

    /// <summary>
    /// Press state for buttons. SimpleInteraction sets it, and Update clears it when the trigger is
    /// released or the hand moves away.
    /// </summary>
    private bool _isTriggerHeld = false;
    private float _triggerHoldTimer = 0f;
    private bool _holdActionFired = false;
    private FVRViveHand _activeHand = null;

    /// <summary>
    /// When _pendingTap is true, one tap is waiting for a second tap until _doubleTapTimer runs
    /// out.
    /// </summary>
    private bool _pendingTap = false;
    private int _tapCount = 0;
    private float _doubleTapTimer = 0f;

    public override void Awake()
    {
        base.Awake();
        if (Controller == null)
        {
            Controller = GetComponentInParent<AdvanceLaserSightController>();
        }
        // Buttons are set to simple-interact, so a trigger press reaches SimpleInteraction. The
        // dial keeps the grab path that BeginInteraction and UpdateInteraction use for turning.
        if (Role != ControlRole.ModeDial)
        {
            IsSimpleInteract = true;
        }

        // The rest pose is cached once, so the press offset is always applied from the original
        // position and never adds up over presses.
        if (ButtonMesh != null)
        {
            _buttonRestLocalPos = ButtonMesh.localPosition;
            _hasCachedButtonPos = true;
        }
    }

    public override void Start()
    {
        base.Start();
        // At start the knob snaps to the controller's current mode without easing. If the
        // controller or mesh was missing here, FVRUpdate does the snap later.
        if (Role == ControlRole.ModeDial && Controller != null && ModeKnobMesh != null)
        {
            _currentKnobAngle = Controller.GetKnobAngleForMode(Controller.GetCurrentModeIndex());
            SetKnobAbsoluteAngle(_currentKnobAngle);
            _hasInitializedKnob = true;
        }
    }

    public override bool IsInteractable()
    {
        // The forced flag wins first, then the controller decides, and the base rule applies only
        // when there is no controller.
        if (ForceAlwaysInteractable) return true;
        if (Controller != null)
        {
            return Controller.IsUnitInteractable(false);
        }
        return base.IsInteractable();
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        if (Controller == null) return;

        // A simple interaction on the dial always steps forward by one. Feedback plays only if the
        // index really changed, so a dial clamped at its last mode stays silent.
        if (Role == ControlRole.ModeDial)
        {
            int oldIndex = Controller.GetCurrentModeIndex();
            Controller.OffsetMode(1, ClampDial, true);
            if (Controller.GetCurrentModeIndex() != oldIndex)
            {
                PlayInteractFeedback(hand);
            }
        }
        else
        {
            // A second press that arrives while a first tap is pending counts as a double right
            // away, without waiting for release. The press state is cleared so Update does not
            // also register a tap.
            if (_pendingTap && Controller.RoleHasDoubleAction(Role))
            {
                _pendingTap = false;
                _tapCount = 0;
                _isTriggerHeld = false;
                _activeHand = null;
                Controller.NotifyPhysicalButtonDouble(Role);
                PlayInteractFeedback(hand);
            }
            else
            {
                // Otherwise this starts tracking a fresh press, and Update later decides whether
                // it was a hold or a tap.
                _activeHand = hand;
                _isTriggerHeld = true;
                _triggerHoldTimer = 0f;
                _holdActionFired = false;
            }
        }
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        base.BeginInteraction(hand);
        if (Role == ControlRole.ModeDial)
        {
            // Twist is measured relative to the grab: this stores the starting hand direction on
            // the dial plane and zeroes the running total.
            Vector3 axis = GetStaticRotationAxis();
            _lastHandRight = Vector3.ProjectOnPlane(hand.Input.FilteredRight, axis);
            _curRot = 0f;
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);
        if (!IsHeld || Controller == null) return;

        if (Role == ControlRole.ModeDial)
        {
            Vector3 axis = GetStaticRotationAxis();
            Vector3 currentRight = Vector3.ProjectOnPlane(hand.Input.FilteredRight, axis);
            // The stored vector is projected again because the reference axis may have moved since
            // the last frame.
            Vector3 priorRight = Vector3.ProjectOnPlane(_lastHandRight, axis);

            // This is the signed angle about the axis, atan2(axis·(a×b), a·b), which falls between
            // -180 and 180 degrees. For example, vectors 30 degrees apart give +30 or -30
            // depending on which way the hand turned.
            float signedAngle = Mathf.Atan2(Vector3.Dot(axis, Vector3.Cross(priorRight, currentRight)), Vector3.Dot(priorRight, currentRight)) * Mathf.Rad2Deg;
            if (InvertRotation)
            {
                signedAngle = -signedAngle;
            }
            // A negative per-option value reverses the direction. If InvertRotation is also set,
            // the two flips cancel out.
            if (RotationMagnitudePerOption < 0)
            {
                signedAngle = -signedAngle;
            }
            _curRot += signedAngle;

            // With 30, each step takes 30 degrees of twist. Magnitudes under 1, including 0, fall
            // back to 15 so the dial does not step on every tiny movement.
            float threshold = Mathf.Abs(RotationMagnitudePerOption);
            if (threshold < 1f)
            {
                threshold = 15f;
            }

            // At most one step happens per frame, and the rest carries over. For example, with a
            // total of 70 and a threshold of 30, the dial steps and 40 remains, so it steps again
            // next frame even if the hand stays still.
            if (_curRot > threshold)
            {
                _curRot -= threshold;
                int oldIndex = Controller.GetCurrentModeIndex();
                Controller.OffsetMode(1, ClampDial, true);
                // When clamping leaves the index unchanged, the built-up twist is thrown away.
                // Turning back then responds at once instead of first unwinding the overshoot, and
                // no feedback plays.
                if (Controller.GetCurrentModeIndex() == oldIndex && ClampDial)
                {
                    _curRot = 0f;
                }
                else
                {
                    PlayInteractFeedback(hand);
                }
            }
            else if (_curRot < -threshold)
            {
                _curRot += threshold;
                int oldIndex = Controller.GetCurrentModeIndex();
                Controller.OffsetMode(-1, ClampDial, true);
                if (Controller.GetCurrentModeIndex() == oldIndex && ClampDial)
                {
                    _curRot = 0f;
                }
                else
                {
                    PlayInteractFeedback(hand);
                }
            }

            // The current vector becomes the reference for the next frame's delta.
            _lastHandRight = currentRight;
        }
    }

    public override void EndInteraction(FVRViveHand hand)
    {
        base.EndInteraction(hand);
    }

    private void Update()
    {
        if (Role == ControlRole.ModeDial) return;

        if (_isTriggerHeld)
        {
            bool triggerStillDown = false;
            if (_activeHand != null)
            {
                // The trigger counts as still down if it is pressed or its analog value is above
                // 0.25. A hand more than 0.25 units from the collider ends the press as if it were
                // released.
                triggerStillDown = _activeHand.Input.TriggerPressed || _activeHand.Input.TriggerFloat > 0.25f;
                float distToCollider = Vector3.Distance(_activeHand.Input.Pos, transform.position);
                if (distToCollider > 0.25f)
                {
                    triggerStillDown = false;
                }
            }

            if (triggerStillDown)
            {
                _triggerHoldTimer += Time.deltaTime;
                // The hold fires only once per press, at the threshold. It also drops any waiting
                // tap so that tap is never later reported as a short press.
                if (!_holdActionFired && _triggerHoldTimer >= HoldThresholdSeconds)
                {
                    _holdActionFired = true;
                    _pendingTap = false;
                    _tapCount = 0;
                    if (Controller != null)
                    {
                        Controller.NotifyPhysicalButtonHoldStart(Role);
                    }
                    PlayInteractFeedback(_activeHand);
                }
            }
            else
            {
                _isTriggerHeld = false;
                FVRViveHand releasedHand = _activeHand;
                _activeHand = null;

                // Releasing after a hold sends only hold-end. Releasing before the threshold
                // counts as a tap.
                if (_holdActionFired)
                {
                    if (Controller != null)
                    {
                        Controller.NotifyPhysicalButtonHoldEnd(Role);
                    }
                    _holdActionFired = false;
                }
                else
                {
                    RegisterTap(releasedHand);
                }
                _triggerHoldTimer = 0f;
            }
        }

        // If the window runs out with no second press, the waiting tap is reported as a single
        // short press. For example, with a 0.35 window the short press comes 0.35 seconds after
        // release. A null hand means sound only, with no buzz.
        if (_pendingTap)
        {
            _doubleTapTimer -= Time.deltaTime;
            if (_doubleTapTimer <= 0f)
            {
                _pendingTap = false;
                _tapCount = 0;
                if (Controller != null)
                {
                    Controller.NotifyPhysicalButtonShort(Role);
                }
                PlayInteractFeedback(null);
            }
        }

        if (ButtonMesh != null && _hasCachedButtonPos)
        {
            // The mesh stays depressed only while the press is active. With a speed of 20 it moves
            // about 0.33 units per frame at 60 fps, so the default 0.002 offset is reached in one
            // frame.
            Vector3 targetPos = _isTriggerHeld ? _buttonRestLocalPos + ButtonPressedOffset : _buttonRestLocalPos;
            ButtonMesh.localPosition = Vector3.MoveTowards(ButtonMesh.localPosition, targetPos, Time.deltaTime * ButtonAnimSpeed);
        }
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();
        if (Controller == null) return;

        if (Role == ControlRole.ModeDial)
        {
            if (ModeKnobMesh != null && Controller.GetModeCount() > 0)
            {
                float targetAngle = Controller.GetKnobAngleForMode(Controller.GetCurrentModeIndex());
                if (!_hasInitializedKnob)
                {
                    _currentKnobAngle = targetAngle;
                    SetKnobAbsoluteAngle(_currentKnobAngle);
                    _hasInitializedKnob = true;
                }
                else
                {
                    // MoveTowardsAngle handles wraparound, so the knob takes the shortest path.
                    // Its top speed is KnobSwitchSpeed×10 degrees per second; for example, 100
                    // gives about 16.7 degrees per frame at 60 fps.
                    _currentKnobAngle = Mathf.MoveTowardsAngle(_currentKnobAngle, targetAngle, Time.deltaTime * KnobSwitchSpeed * 10f);
                    SetKnobAbsoluteAngle(_currentKnobAngle);
                }
            }
        }
    }

    private void RegisterTap(FVRViveHand hand)
    {
        if (Controller == null) return;
        // Without a double action, the tap is reported immediately with no window delay.
        if (!Controller.RoleHasDoubleAction(Role))
        {
            _pendingTap = false;
            _tapCount = 0;
            Controller.NotifyPhysicalButtonShort(Role);
            PlayInteractFeedback(hand);
            return;
        }

        // The first tap opens the window, and a second tap registered before the window expires
        // reports a double.
        _tapCount++;
        if (_tapCount == 1)
        {
            _pendingTap = true;
            _doubleTapTimer = DoubleClickWindowSeconds;
        }
        else if (_tapCount >= 2)
        {
            _pendingTap = false;
            _tapCount = 0;
            Controller.NotifyPhysicalButtonDouble(Role);
            PlayInteractFeedback(hand);
        }
    }

    private Vector3 GetStaticRotationAxis()
    {
        // The axis comes from a non-rotating reference, or the parent, so turning the knob mesh
        // never tilts the plane that twist is measured on. If there is neither, the control's own
        // forward axis is used.
        Transform referenceTransform = DialAxisReference != null ? DialAxisReference : transform.parent;
        if (referenceTransform != null)
        {
            if (DialRotationAxis == FVRPhysicalObject.Axis.X) return referenceTransform.right;
            if (DialRotationAxis == FVRPhysicalObject.Axis.Y) return referenceTransform.up;
            if (DialRotationAxis == FVRPhysicalObject.Axis.Z) return referenceTransform.forward;
        }
        return transform.forward;
    }

    private void SetKnobAbsoluteAngle(float angleDeg)
    {
        Vector3 euler = Vector3.zero;
        // Only the chosen axis carries the angle. The other two are set to zero, which replaces
        // any earlier local rotation of the mesh.
        if (DialRotationAxis == FVRPhysicalObject.Axis.X) euler = new Vector3(angleDeg, 0f, 0f);
        else if (DialRotationAxis == FVRPhysicalObject.Axis.Y) euler = new Vector3(0f, angleDeg, 0f);
        else if (DialRotationAxis == FVRPhysicalObject.Axis.Z) euler = new Vector3(0f, 0f, angleDeg);

        ModeKnobMesh.localEulerAngles = euler;
    }

    private void PlayInteractFeedback(FVRViveHand hand)
    {
        if (AudEvent_Interact != null)
        {
            SM.PlayGenericSound(AudEvent_Interact, transform.position);
        }
        if (hand != null)
        {
            hand.Buzz(hand.Buzzer.Buzz_OnHoverInteractive);
        }
        if (EnableDebugLogging)
        {
            Debug.Log("[AdvanceLaserSightKnob] Interacted with role: " + Role);
        }
    }
}
