/*
 * Puts a bolt-action rifle and its attached closed-bolt underbarrel weapon under one four-position
 * master selector, controlled from the hand holding the rifle. Each frame, Update reads that hand
 * and passes its input to the underbarrel only in the two underbarrel positions, beginning,
 * updating and ending the attachment's interaction as the position changes. A left touchpad press
 * or the B/Y button advances selectorPos, and ApplySelectorState then writes a mode index into
 * each weapon's private mode field by reflection, moves their switch visuals and turns the master
 * selector. Update caches the trigger value, and LateUpdate poses both trigger transforms from it.
 */
using System;
using System.Reflection;
using FistVR;
using UnityEngine;

public class FireFromMainHand : MonoBehaviour
{
    /// <summary>
    /// Settings for posing one trigger transform from the pull value. BaseLocalPos and
    /// BaseLocalEuler are filled once by CacheTriggerAnim, and every frame rebuilds the pose from
    /// them, overwriting only the chosen axis.
    /// </summary>
    [Serializable]
    public class TriggerAnim
    {
        public Transform Trigger;
        public AnimateMode Mode = AnimateMode.Rotation;
        public Axis Axis = Axis.X;
        /// <summary>
        /// ForwardValue applies at trigger 0 and RearwardValue at 1. Both are absolute axis values
        /// (degrees or local units), not offsets from the base. For example, 0 and 20 at trigger
        /// 0.5 give 10.
        /// </summary>
        public float ForwardValue;
        public float RearwardValue;
        [HideInInspector] public Vector3 BaseLocalPos;
        [HideInInspector] public Vector3 BaseLocalEuler;
    }

    public enum AnimateMode
    {
        Rotation,
        Translation
    }

    public enum Axis
    {
        X,
        Y,
        Z
    }

    /// <summary>
    /// The integer values matter: AdvanceSelector steps through them modulo 4, and they index
    /// MasterSelectorRotations and both override arrays.
    /// </summary>
    public enum SelectorPosition
    {
        Safe,
        UnderbarrelSingle,
        UnderbarrelFullAuto,
        MainSingle
    }

    public BoltActionRifle MainRifle;
    public AttachableClosedBoltWeapon Underbarrel;
    public AudioEvent SwitchSound;

    [Header("Underbarrel Attachment (optional override)")]
    public FVRFireArmAttachment UnderbarrelAttachment;

    [Header("Master Selector")]
    public Transform MasterSelector;
    /// <summary>
    /// One local Euler rotation per SelectorPosition, indexed by its integer value. If the array is
    /// too short for the current position, AnimateMasterSelector leaves the selector unmoved.
    /// </summary>
    public Vector3[] MasterSelectorRotations = new Vector3[4];
    /// <summary>
    /// Any value outside 0-2 makes AnimateMasterSelector copy the whole Euler vector instead of one
    /// axis.
    /// </summary>
    public int MasterSelectorAxis = 2; // 0=X,1=Y,2=Z

    [Header("Trigger Animation")]
    public TriggerAnim MainTriggerAnim = new TriggerAnim();
    public TriggerAnim UnderbarrelTriggerAnim = new TriggerAnim();

    [Header("Mode Overrides (-1 = auto)")]
    public int[] MainModeOverrides = new int[4] { -1, -1, -1, -1 };
    public int[] UnderbarrelModeOverrides = new int[4] { -1, -1, -1, -1 };

    [Header("Underbarrel Control")]
    public bool ForceUnderbarrelHeld = false;
    public bool UseUpdateInteractionForUnderbarrel = true;

    public bool DebugInput = false;
    public bool DebugSelector = false;
    public bool DebugAnimation = false;

    /// <summary>
    /// Starts at Safe, and Awake applies it, so both weapons begin in their safe modes when those
    /// modes exist.
    /// </summary>
    private SelectorPosition selectorPos = SelectorPosition.Safe;
    /// <summary>
    /// A value of -1 means that mode type was not found. ApplySelectorState can pass it on, and the
    /// setters then skip the change.
    /// </summary>
    private int mainSafeIdx = -1;
    private int mainSingleIdx = -1;
    private int ubSafeIdx = -1;
    private int ubSingleIdx = -1;
    private int ubFullIdx = -1;

    /// <summary>
    /// Filled lazily by GetUnderbarrelAttachment, and only when neither the inspector override nor
    /// Underbarrel.Attachment is set.
    /// </summary>
    private FVRFireArmAttachment m_cachedUnderbarrelAttachment;
    private bool m_loggedMissingUnderbarrelAttachment;

    /// <summary>
    /// Carries the trigger value from Update to LateUpdate. m_hasActiveHand is true only for frames
    /// in which the rifle was held, so triggers keep their last pose otherwise.
    /// </summary>
    private float m_cachedTriggerFloat = 0f;
    private bool m_hasActiveHand = false;

    public void Awake()
    {
        if (MainRifle == null)
        {
            Debug.LogError("[FireFromMainHand] MainRifle reference is missing. Disabling script.");
            enabled = false;
            return;
        }

        if (Underbarrel == null)
        {
            Debug.LogError("[FireFromMainHand] Underbarrel reference is missing. Disabling script.");
            enabled = false;
            return;
        }

        // Both weapons' selector-button flags are cleared, so the only mode changes this component
        // makes come from AdvanceSelector.
        MainRifle.HasFireSelectorButton = false;
        Underbarrel.HasFireSelectorButton = false;
        // Bases must be captured before the first LateUpdate writes the triggers, because
        // ApplyTriggerAnim always rebuilds the pose from them.
        CacheTriggerAnim(ref MainTriggerAnim);
        CacheTriggerAnim(ref UnderbarrelTriggerAnim);
        // CacheSelectorIndices must run before ApplySelectorState, which reads the cached indices
        // to pick the initial Safe modes.
        CacheSelectorIndices();
        ApplySelectorState();

        if (DebugInput || DebugSelector || DebugAnimation)
        {
            Debug.Log($"[FireFromMainHand] Awake complete. MainRifle: {MainRifle.name} Underbarrel: {Underbarrel.name}");
        }
    }

    private void Update()
    {
        if (MainRifle == null || Underbarrel == null)
        {
            if (DebugInput) Debug.LogWarning("[FireFromMainHand] MainRifle or Underbarrel is null in Update.");
            return;
        }

        // While the rifle is not held, any forced held state is cleared and m_hasActiveHand stays
        // false, so LateUpdate leaves the triggers alone. An underbarrel interaction begun for the
        // rifle's hand ends with it; one the hand itself holds is left alone.
        if (!MainRifle.IsHeld || MainRifle.m_hand == null)
        {
            ClearUnderbarrelHeldState();
            FVRFireArmAttachment heldAttachment = GetUnderbarrelAttachment();
            if (heldAttachment != null && heldAttachment.IsHeld && heldAttachment.m_hand.CurrentInteractable != heldAttachment)
            {
                heldAttachment.EndInteraction(heldAttachment.m_hand);
            }
            if (DebugInput) Debug.Log("[FireFromMainHand] Main rifle not held or hand missing.");
            return;
        }

        FVRViveHand hand = MainRifle.m_hand;
        m_cachedTriggerFloat = hand.Input.TriggerFloat;
        m_hasActiveHand = true;

        // True only in the two underbarrel positions. Everything below uses it to decide whether
        // the underbarrel receives the hand at all.
        bool ubFiringMode = selectorPos == SelectorPosition.UnderbarrelSingle
            || selectorPos == SelectorPosition.UnderbarrelFullAuto;

        // Runs before the interaction calls. In non-underbarrel positions this clears the forced
        // held fields.
        SyncUnderbarrelHeldState(hand, ubFiringMode);

        if (ubFiringMode)
        {
            FVRFireArmAttachment ubAttachment = GetUnderbarrelAttachment();
            if (ubAttachment != null)
            {
                // Interaction begins only on the first underbarrel frame. Later frames only update
                // it while it stays held.
                if (!ubAttachment.IsHeld)
                {
                    ubAttachment.BeginInteraction(hand);
                    if (DebugInput) Debug.Log("[FireFromMainHand] Began interaction with underbarrel attachment.");
                }

                ubAttachment.UpdateInteraction(hand);
                // The underbarrel gets the same hand, and so the same trigger, that is holding the
                // rifle, together with the resolved attachment.
                Underbarrel.ProcessInput(hand, false, ubAttachment);
                if (DebugInput) Debug.Log($"[FireFromMainHand] Processed input for underbarrel. TriggerFloat: {m_cachedTriggerFloat}");
            }
            else
            {
                LogMissingUnderbarrelAttachmentOnce();
            }
        }
        else
        {
            // On leaving the underbarrel positions, the interaction is ended once, and only if the
            // attachment still reports held.
            FVRFireArmAttachment ubAttachment = GetUnderbarrelAttachment();
            if (ubAttachment != null && ubAttachment.IsHeld)
            {
                ubAttachment.EndInteraction(hand);
                if (DebugInput) Debug.Log("[FireFromMainHand] Ended interaction with underbarrel attachment.");
            }
        }

        // The selector is checked after input routing, so a change made this frame governs routing
        // from the next frame.
        if (ShouldAdvanceSelector(hand))
        {
            AdvanceSelector();
        }
    }

    private void LateUpdate()
    {
        if (!m_hasActiveHand)
        {
            return;
        }

        // Both triggers use the same value, so the underbarrel trigger also moves in Safe and
        // MainSingle.
        ApplyTriggerAnim(MainTriggerAnim, m_cachedTriggerFloat);
        ApplyTriggerAnim(UnderbarrelTriggerAnim, m_cachedTriggerFloat);

        if (DebugInput || DebugAnimation)
        {
            Debug.Log($"[FireFromMainHand] LateUpdate - TriggerFloat={m_cachedTriggerFloat} MainTrigger={MainTriggerAnim != null && MainTriggerAnim.Trigger != null} UnderbarrelTrigger={UnderbarrelTriggerAnim != null && UnderbarrelTriggerAnim.Trigger != null}");
        }

        m_hasActiveHand = false;
    }

    private void OnDisable()
    {
        ClearUnderbarrelHeldState();
        if (DebugInput)
        {
            Debug.Log("[FireFromMainHand] OnDisable - Cleared underbarrel state.");
        }
    }

    private void OnDestroy()
    {
        ClearUnderbarrelHeldState();
        if (DebugInput)
        {
            Debug.Log("[FireFromMainHand] OnDestroy - Cleared underbarrel state.");
        }
    }

    /// <summary>
    /// Does nothing unless ForceUnderbarrelHeld is set. It runs when the rifle is released and when
    /// this component is disabled or destroyed.
    /// </summary>
    private void ClearUnderbarrelHeldState()
    {
        if (!ForceUnderbarrelHeld || Underbarrel == null)
        {
            return;
        }

        SetPrivateField(Underbarrel, "m_hand", null);
        SetPrivateField(Underbarrel, "m_isHeld", false);

        FVRFireArmAttachment attachment = GetUnderbarrelAttachment();
        if (attachment != null)
        {
            SetPrivateField(attachment, "m_hand", null);
            SetPrivateField(attachment, "m_isHeld", false);
        }

        if (DebugInput)
        {
            Debug.Log("[FireFromMainHand] Cleared underbarrel held state.");
        }
    }

    private void SyncUnderbarrelHeldState(FVRViveHand hand, bool isHeld)
    {
        if (!ForceUnderbarrelHeld || Underbarrel == null)
        {
            return;
        }

        // The weapons are marked held only when both an underbarrel position and a hand are
        // present. Otherwise the hand fields are nulled and held is false.
        bool hasHand = isHeld && hand != null;
        SetPrivateField(Underbarrel, "m_hand", hasHand ? hand : null);
        SetPrivateField(Underbarrel, "m_isHeld", hasHand);

        FVRFireArmAttachment attachment = GetUnderbarrelAttachment();
        if (attachment != null)
        {
            SetPrivateField(attachment, "m_hand", hasHand ? hand : null);
            SetPrivateField(attachment, "m_isHeld", hasHand);
        }

        if (DebugInput)
        {
            Debug.Log($"[FireFromMainHand] Synced underbarrel held state: {hasHand}");
        }
    }

    /// <summary>
    /// Takes the current local pose as the neutral base. A missing anim or Trigger is skipped, and
    /// ApplyTriggerAnim skips it too.
    /// </summary>
    private void CacheTriggerAnim(ref TriggerAnim anim)
    {
        if (anim == null || anim.Trigger == null)
        {
            if (DebugAnimation) Debug.LogWarning("[FireFromMainHand] TriggerAnim or Trigger is null, skipping cache.");
            return;
        }

        anim.BaseLocalEuler = anim.Trigger.localEulerAngles;
        anim.BaseLocalPos = anim.Trigger.localPosition;

        if (DebugAnimation)
        {
            Debug.Log($"[FireFromMainHand] Cached trigger anim for {anim.Trigger.name} - BaseEuler: {anim.BaseLocalEuler} BasePos: {anim.BaseLocalPos}");
        }
    }

    private void ApplyTriggerAnim(TriggerAnim anim, float triggerFloat)
    {
        if (anim == null || anim.Trigger == null)
        {
            return;
        }

        // Mathf.Lerp clamps triggerFloat to 0..1, so mappedValue never goes past ForwardValue or
        // RearwardValue.
        float mappedValue = Mathf.Lerp(anim.ForwardValue, anim.RearwardValue, triggerFloat);

        if (anim.Mode == AnimateMode.Rotation)
        {
            // The other two axes come from the cached base, not the live transform, so anything
            // else moving this trigger is overwritten each frame.
            Vector3 euler = anim.BaseLocalEuler;
            SetAxisValue(ref euler, anim.Axis, mappedValue);
            anim.Trigger.localEulerAngles = euler;

            if (DebugAnimation)
            {
                Debug.Log($"[FireFromMainHand] Applied trigger rotation to {anim.Trigger.name} - Axis: {anim.Axis} Value: {mappedValue} Euler: {euler}");
            }
        }
        else
        {
            Vector3 pos = anim.BaseLocalPos;
            SetAxisValue(ref pos, anim.Axis, mappedValue);
            anim.Trigger.localPosition = pos;

            if (DebugAnimation)
            {
                Debug.Log($"[FireFromMainHand] Applied trigger translation to {anim.Trigger.name} - Axis: {anim.Axis} Value: {mappedValue} Pos: {pos}");
            }
        }
    }

    private void SetAxisValue(ref Vector3 v, Axis axis, float value)
    {
        switch (axis)
        {
            case Axis.X:
                v.x = value;
                break;
            case Axis.Y:
                v.y = value;
                break;
            // Z, and any other value, writes the z component.
            default:
                v.z = value;
                break;
        }
    }

    /// <summary>
    /// Resolves the attachment in priority order: the inspector field, then Underbarrel.Attachment,
    /// then the first FVRFireArmAttachment on the underbarrel or its parents. A null result is not
    /// remembered, so the parent search repeats on each call until something is found.
    /// </summary>
    private FVRFireArmAttachment GetUnderbarrelAttachment()
    {
        if (Underbarrel == null)
        {
            return null;
        }

        if (UnderbarrelAttachment != null)
        {
            return UnderbarrelAttachment;
        }

        if (Underbarrel.Attachment != null)
        {
            return Underbarrel.Attachment;
        }

        if (m_cachedUnderbarrelAttachment == null)
        {
            m_cachedUnderbarrelAttachment = Underbarrel.GetComponentInParent<FVRFireArmAttachment>();
            if (DebugAnimation && m_cachedUnderbarrelAttachment != null)
            {
                Debug.Log($"[FireFromMainHand] Cached underbarrel attachment: {m_cachedUnderbarrelAttachment.name}");
            }
        }

        return m_cachedUnderbarrelAttachment;
    }

    /// <summary>
    /// Warns at most once per component instance, however many frames or selector changes hit a
    /// missing attachment.
    /// </summary>
    private void LogMissingUnderbarrelAttachmentOnce()
    {
        if (m_loggedMissingUnderbarrelAttachment)
        {
            return;
        }

        m_loggedMissingUnderbarrelAttachment = true;
        Debug.LogWarning("[FireFromMainHand] Underbarrel attachment is null; selector/input routing will not work. Check UnderbarrelAttachment field or component hierarchy.");
    }

    /// <summary>
    /// Streamlined mode uses the B/Y button press. Otherwise the touchpad must be pressed
    /// off-centre (magnitude over 0.1) within 45 degrees of left. For example, (-0.7, 0.2) is about
    /// 16 degrees and passes, while (0, -0.8) is 90 degrees and fails.
    /// </summary>
    private bool ShouldAdvanceSelector(FVRViveHand hand)
    {
        if (!CanToggleSelector()) return false;

        if (hand.IsInStreamlinedMode)
        {
            return hand.Input.BYButtonDown;
        }

        Vector2 axes = hand.Input.TouchpadAxes;
        return hand.Input.TouchpadDown && axes.magnitude > 0.1f
            && Vector2.Angle(axes, Vector2.left) <= 45f;
    }

    /// <summary>
    /// Blocks selector changes while the hammer is cocked, if the rifle requires that, and while
    /// the bolt is held, not forward, or not rotated down. The bolt checks apply only when a
    /// BoltHandle exists.
    /// </summary>
    private bool CanToggleSelector()
    {
        if (MainRifle == null) return false;

        if (MainRifle.RequiresHammerUncockedToToggleFireSelector && MainRifle.IsHammerCocked)
        {
            if (DebugSelector) Debug.Log("[FireFromMainHand] Cannot toggle: hammer cocked.");
            return false;
        }

        if (MainRifle.BoltHandle != null)
        {
            if (MainRifle.BoltHandle.IsHeld)
            {
                if (DebugSelector) Debug.Log("[FireFromMainHand] Cannot toggle: bolt handle held.");
                return false;
            }

            if (MainRifle.CurBoltHandleState != BoltActionRifle_Handle.BoltActionHandleState.Forward)
            {
                if (DebugSelector) Debug.Log("[FireFromMainHand] Cannot toggle: bolt not forward.");
                return false;
            }

            if (MainRifle.BoltHandle.HandleRot != BoltActionRifle_Handle.BoltActionHandleRot.Down)
            {
                if (DebugSelector) Debug.Log("[FireFromMainHand] Cannot toggle: bolt not down.");
                return false;
            }
        }

        return true;
    }

    private void AdvanceSelector()
    {
        // The selector wraps around: MainSingle is 3, and 3 + 1 = 4 % 4 = 0, which is Safe.
        selectorPos = (SelectorPosition)(((int)selectorPos + 1) % 4);

        if (SwitchSound != null)
        {
            // The sound plays at this component's position before the new state is applied.
            SM.PlayGenericSound(SwitchSound, transform.position);
        }

        ApplySelectorState();
        if (DebugSelector) Debug.Log($"[FireFromMainHand] Advanced selector to: {selectorPos}");
    }

    private void CacheSelectorIndices()
    {
        // These early exits leave all cached indices at -1 and disable the component.
        if (MainRifle.FireSelector_Modes == null || MainRifle.FireSelector_Modes.Length == 0)
        {
            Debug.LogError("[FireFromMainHand] Main rifle has no selector modes. Disabling script.");
            enabled = false;
            return;
        }

        if (Underbarrel.FireSelector_Modes == null || Underbarrel.FireSelector_Modes.Length == 0)
        {
            Debug.LogError("[FireFromMainHand] Underbarrel has no selector modes. Disabling script.");
            enabled = false;
            return;
        }

        mainSafeIdx = FindMainIndex(BoltActionRifle.FireSelectorModeType.Safe);
        mainSingleIdx = FindMainIndex(BoltActionRifle.FireSelectorModeType.Single);
        ubSafeIdx = FindUnderbarrelIndex(AttachableClosedBoltWeapon.FireSelectorModeType.Safe);
        ubSingleIdx = FindUnderbarrelIndex(AttachableClosedBoltWeapon.FireSelectorModeType.Single);
        ubFullIdx = FindUnderbarrelIndex(AttachableClosedBoltWeapon.FireSelectorModeType.FullAuto);

        if (DebugSelector)
        {
            Debug.Log($"[FireFromMainHand] Cached indices - MainSafe: {mainSafeIdx} MainSingle: {mainSingleIdx} UBSafe: {ubSafeIdx} UBSingle: {ubSingleIdx} UBFull: {ubFullIdx}");
        }
    }

    /// <summary>
    /// Override indices come first. Otherwise the defaults are: Safe gives main safe and
    /// underbarrel safe; UnderbarrelSingle gives main safe and underbarrel single;
    /// UnderbarrelFullAuto gives main safe and underbarrel full; MainSingle gives main single and
    /// underbarrel safe. So by default at most one weapon is off safe.
    /// </summary>
    private void ApplySelectorState()
    {
        int mainIdx = GetMainOverrideIndex(selectorPos);
        int ubIdx = GetUnderbarrelOverrideIndex(selectorPos);

        if (mainIdx < 0)
        {
            switch (selectorPos)
            {
                case SelectorPosition.Safe:
                case SelectorPosition.UnderbarrelSingle:
                case SelectorPosition.UnderbarrelFullAuto:
                    mainIdx = mainSafeIdx;
                    break;
                case SelectorPosition.MainSingle:
                    mainIdx = mainSingleIdx;
                    break;
            }
        }

        if (ubIdx < 0)
        {
            switch (selectorPos)
            {
                case SelectorPosition.Safe:
                case SelectorPosition.MainSingle:
                    ubIdx = ubSafeIdx;
                    break;
                case SelectorPosition.UnderbarrelSingle:
                    ubIdx = ubSingleIdx;
                    break;
                case SelectorPosition.UnderbarrelFullAuto:
                    ubIdx = ubFullIdx;
                    break;
            }
        }

        if (DebugSelector)
        {
            Debug.Log($"[FireFromMainHand] Applying selector state - Pos: {selectorPos} mainIdx={mainIdx} ubIdx={ubIdx}");
        }

        SetMainSelector(mainIdx);
        SetUnderbarrelSelector(ubIdx);
        // The master selector turns even when either weapon's index was invalid and its mode was
        // left unchanged.
        AnimateMasterSelector();
    }

    private int GetMainOverrideIndex(SelectorPosition pos)
    {
        // A missing or too-short override array means "auto" for that position.
        if (MainModeOverrides == null || MainModeOverrides.Length <= (int)pos)
        {
            return -1;
        }

        return MainModeOverrides[(int)pos];
    }

    private int GetUnderbarrelOverrideIndex(SelectorPosition pos)
    {
        if (UnderbarrelModeOverrides == null || UnderbarrelModeOverrides.Length <= (int)pos)
        {
            return -1;
        }

        return UnderbarrelModeOverrides[(int)pos];
    }

    private void AnimateMasterSelector()
    {
        if (MasterSelector == null || MasterSelectorRotations == null || MasterSelectorRotations.Length <= (int)selectorPos)
        {
            if (DebugSelector) Debug.LogWarning("[FireFromMainHand] MasterSelector or rotations not set up.");
            return;
        }

        // Starting from the current angles keeps the two axes that are not driven. The default
        // case replaces all three.
        Vector3 euler = MasterSelector.localEulerAngles;
        Vector3 target = MasterSelectorRotations[(int)selectorPos];

        switch (MasterSelectorAxis)
        {
            case 0:
                euler.x = target.x;
                break;
            case 1:
                euler.y = target.y;
                break;
            case 2:
                euler.z = target.z;
                break;
            default:
                euler = target;
                break;
        }

        MasterSelector.localEulerAngles = euler;
        if (DebugSelector) Debug.Log($"[FireFromMainHand] Animated master selector to {euler}");
    }

    /// <summary>
    /// Returns the first mode matching the type, so with duplicate types the lowest index wins.
    /// Returns -1 with a warning if none match.
    /// </summary>
    private int FindMainIndex(BoltActionRifle.FireSelectorModeType type)
    {
        for (int i = 0; i < MainRifle.FireSelector_Modes.Length; i++)
        {
            if (MainRifle.FireSelector_Modes[i].ModeType == type)
            {
                return i;
            }
        }
        Debug.LogWarning($"[FireFromMainHand] Main rifle missing selector mode {type}. Available modes: {MainRifle.FireSelector_Modes.Length}");
        return -1;
    }

    private int FindUnderbarrelIndex(AttachableClosedBoltWeapon.FireSelectorModeType type)
    {
        for (int i = 0; i < Underbarrel.FireSelector_Modes.Length; i++)
        {
            if (Underbarrel.FireSelector_Modes[i].ModeType == type)
            {
                return i;
            }
        }
        Debug.LogWarning($"[FireFromMainHand] Underbarrel missing selector mode {type}. Available modes: {Underbarrel.FireSelector_Modes.Length}");
        return -1;
    }

    private void SetMainSelector(int idx)
    {
        if (idx < 0 || idx >= MainRifle.FireSelector_Modes.Length)
        {
            if (DebugSelector) Debug.LogWarning($"[FireFromMainHand] Invalid main selector index: {idx}");
            return;
        }

        // The rifle's private mode field is written directly, without going through the rifle's
        // own selector methods.
        SetPrivateInt(MainRifle, "m_fireSelectorMode", idx);

        if (MainRifle.FireSelector_Display != null)
        {
            float pos = MainRifle.FireSelector_Modes[idx].SelectorPosition;
            MainRifle.SetAnimatedComponent(
                MainRifle.FireSelector_Display,
                pos,
                MainRifle.FireSelector_InterpStyle,
                MainRifle.FireSelector_Axis
            );
            if (DebugAnimation) Debug.Log($"[FireFromMainHand] Animated main selector display to pos {pos} on {MainRifle.FireSelector_Display.name}");
        }
        else if (DebugAnimation)
        {
            Debug.LogWarning("[FireFromMainHand] Main rifle FireSelector_Display is null, cannot animate.");
        }

        // The secondary display reuses the primary index and moves only when the secondary mode
        // array is long enough to hold it.
        if (MainRifle.UsesSecondFireSelectorChange
            && MainRifle.FireSelector_Display_Secondary != null
            && MainRifle.FireSelector_Modes_Secondary != null
            && idx < MainRifle.FireSelector_Modes_Secondary.Length)
        {
            float posSecondary = MainRifle.FireSelector_Modes_Secondary[idx].SelectorPosition;
            MainRifle.SetAnimatedComponent(
                MainRifle.FireSelector_Display_Secondary,
                posSecondary,
                MainRifle.FireSelector_InterpStyle_Secondary,
                MainRifle.FireSelector_Axis_Secondary
            );
            if (DebugAnimation) Debug.Log($"[FireFromMainHand] Animated main selector secondary display to pos {posSecondary}");
        }

        if (DebugSelector) Debug.Log($"[FireFromMainHand] Set main selector to index {idx} ({MainRifle.FireSelector_Modes[idx].ModeType})");
    }

    private void SetUnderbarrelSelector(int idx)
    {
        if (idx < 0 || idx >= Underbarrel.FireSelector_Modes.Length)
        {
            if (DebugSelector) Debug.LogWarning($"[FireFromMainHand] Invalid underbarrel selector index: {idx}");
            return;
        }

        // The mode is set before the attachment check, so a missing attachment still changes the
        // fire mode but leaves the switch visuals unmoved.
        SetPrivateInt(Underbarrel, "m_fireSelectorMode", idx);

        FVRFireArmAttachment attachment = GetUnderbarrelAttachment();
        if (attachment == null)
        {
            LogMissingUnderbarrelAttachmentOnce();
            return;
        }

        if (Underbarrel.FireSelectorSwitch != null)
        {
            float pos = Underbarrel.FireSelector_Modes[idx].SelectorPosition;
            // The switch is animated through the attachment's SetAnimatedComponent, using the
            // underbarrel's own position, interpolation style and axis settings.
            attachment.SetAnimatedComponent(
                Underbarrel.FireSelectorSwitch,
                pos,
                Underbarrel.FireSelector_InterpStyle,
                Underbarrel.FireSelector_Axis
            );
            if (DebugAnimation) Debug.Log($"[FireFromMainHand] Animated underbarrel selector switch to pos {pos} on {Underbarrel.FireSelectorSwitch.name}");
        }
        else if (DebugAnimation)
        {
            Debug.LogWarning("[FireFromMainHand] Underbarrel FireSelectorSwitch is null, cannot animate.");
        }

        // The second switch uses the same index into FireSelector_Modes2 and is skipped when that
        // array is missing or too short.
        if (Underbarrel.FireSelectorSwitch2 != null
            && Underbarrel.FireSelector_Modes2 != null
            && idx < Underbarrel.FireSelector_Modes2.Length)
        {
            float pos2 = Underbarrel.FireSelector_Modes2[idx].SelectorPosition;
            attachment.SetAnimatedComponent(
                Underbarrel.FireSelectorSwitch2,
                pos2,
                Underbarrel.FireSelector_InterpStyle2,
                Underbarrel.FireSelector_Axis2
            );
            if (DebugAnimation) Debug.Log($"[FireFromMainHand] Animated underbarrel selector switch2 to pos {pos2}");
        }

        if (DebugSelector) Debug.Log($"[FireFromMainHand] Set underbarrel selector to index {idx} ({Underbarrel.FireSelector_Modes[idx].ModeType})");
    }

    /// <summary>
    /// Walks up the base types because GetField with NonPublic does not return private fields
    /// declared on a base class. The first class that declares the name wins.
    /// </summary>
    private void SetPrivateInt(object obj, string fieldName, int value)
    {
        Type t = obj.GetType();
        FieldInfo fi = null;
        while (t != null && fi == null)
        {
            fi = t.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            t = t.BaseType;
        }

        if (fi != null)
        {
            fi.SetValue(obj, value);
            if (DebugSelector) Debug.Log($"[FireFromMainHand] Set private int {fieldName} to {value} on {obj.GetType()}");
        }
        else
        {
            Debug.LogWarning($"[FireFromMainHand] Could not find field {fieldName} on {obj.GetType()}. Check field name or access.");
        }
    }

    /// <summary>
    /// Same base-type walk as SetPrivateInt, but it takes any value, including null, and skips a
    /// null target object with an optional warning.
    /// </summary>
    private void SetPrivateField(object obj, string fieldName, object value)
    {
        if (obj == null)
        {
            if (DebugInput) Debug.LogWarning($"[FireFromMainHand] SetPrivateField: obj is null for field {fieldName}");
            return;
        }

        Type t = obj.GetType();
        FieldInfo fi = null;
        while (t != null && fi == null)
        {
            fi = t.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            t = t.BaseType;
        }

        if (fi != null)
        {
            fi.SetValue(obj, value);
            if (DebugInput) Debug.Log($"[FireFromMainHand] Set private field {fieldName} on {obj.GetType()}");
        }
        else
        {
            Debug.LogWarning($"[FireFromMainHand] Could not find field {fieldName} on {obj.GetType()}");
        }
    }
}
