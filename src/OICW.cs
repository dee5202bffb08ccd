/*
 * Combines a rifle and an attached grenade launcher under one selector that cycles Safe, Semi,
 * Auto, GL and back to Safe. Awake turns off the built-in selector handling on both weapons, finds
 * which entry of each weapon's FireSelector_Modes is safe, single or full auto, and writes the
 * chosen index into each weapon's private m_fireSelectorMode field through reflection. Each
 * UpdateInteraction first checks for a selector press. In GL mode it skips the rifle's normal
 * handling, keeps only mag release, passes input to the launcher and holds the launcher in single
 * fire. In the rifle modes it holds the launcher on safe and sets the rifle's mode before running
 * the base update. Both modes are written again every frame, so any other change to them lasts at
 * most one frame.
 */
using UnityEngine;
using FistVR;
using System;
using System.Reflection;

public class OICW : ClosedBoltWeapon
{
    [Header("XM29 OICW Dual Weapon System")]
    public AttachableClosedBoltWeapon GL;

    // =========================================================
    // SOUNDS
    // =========================================================
    public AudioEvent RifleSwitchSound;     
    public AudioEvent GLSwitchSound;        

    // =========================================================
    // RIFLE FIRE SELECTOR VISUAL
    // =========================================================
    [Header("Rifle Fire Selector Visual")]
    public Transform RifleSelectorSwitch;
    /// <summary>
    /// Visual angles indexed 0 for Safe, which GL mode also uses, 1 for Semi and 2 for Auto.
    /// </summary>
    public float[] RifleSelectorPositions = new float[3];
    public FVRPhysicalObject.InterpStyle RifleSelectorInterpStyle = FVRPhysicalObject.InterpStyle.Rotation;
    public FVRPhysicalObject.Axis RifleSelectorAxis = FVRPhysicalObject.Axis.Z;

    // =========================================================
    // GL FIRE SELECTOR VISUAL
    // =========================================================
    [Header("GL Fire Selector Visual")]
    public Transform GLSelectorSwitch;
    /// <summary>
    /// Index 0 is used in all rifle positions and index 1 in GL; with fewer than two entries the
    /// switch is not animated.
    /// </summary>
    public float[] GLSelectorPositions = new float[2];
    public FVRPhysicalObject.InterpStyle GLSelectorInterpStyle = FVRPhysicalObject.InterpStyle.Rotation;
    public FVRPhysicalObject.Axis GLSelectorAxis = FVRPhysicalObject.Axis.Z;

    // =========================================================
    // STATE
    // =========================================================
    public enum SelectorPosition
    {
        /// <summary>
        /// The declaration order is the cycle order, and AdvanceSelector wraps with modulo 4, so
        /// adding a value also needs that modulus changed.
        /// </summary>
        Safe,
        Semi,
        Auto,
        GL
    }

    private SelectorPosition m_selectorPos = SelectorPosition.Safe;

    // cached indices
    private int m_mainSafeIdx = -1;
    /// <summary>
    /// A value of -1 means no matching mode was found; the Set and Get paths then leave that
    /// weapon's mode untouched.
    /// </summary>
    private int m_mainSingleIdx = -1;
    private int m_mainFullAutoIdx = -1;

    private int m_glSafeIdx = -1;
    private int m_glSingleIdx = -1;

    [Header("Debug")]
    public bool DebugSelector = false;

    public override void Awake()
    {
        base.Awake();

        // Disable the built-in fire selector handling; the selector state
        // and its visuals are driven by this class instead.
        HasFireSelectorButton = false;
        FireSelectorSwitch = null;
        FireSelectorSwitch2 = null;

        if (GL != null)
        {
            GL.HasFireSelectorButton = false;
            GL.FireSelectorSwitch = null;
            GL.FireSelectorSwitch2 = null;

            // Indices are only cached when a launcher exists. Without one, every index stays -1
            // and the rifle's mode is never forced.
            CacheSelectorIndices();

            // The launcher starts with its trigger marked as reset.
            SetPrivateField(GL, "m_hasTriggerReset", true);
        }

        // Puts both weapons and both switch visuals into the Safe pose.
        ApplySelectorState();
    }

    // =========================================================
    // MAIN UPDATE LOOP
    // =========================================================
    public override void UpdateInteraction(FVRViveHand hand)
    {
        // The selector is handled before the mode branch, so the frame in which it moves already
        // runs the new mode's logic.
        if (ShouldAdvanceSelector(hand))
        {
            AdvanceSelector();
        }

        bool isGLMode = (m_selectorPos == SelectorPosition.GL);

        if (isGLMode && GL != null)
        {
            // =========================================================
            // GL MODE — only the minimal held-state and trigger tracking
            // runs for the rifle; fire-selector cycling, bolt and hammer
            // management are skipped.
            // =========================================================
            UpdateInteraction_BaseOnly(hand);

            // Mag release buttons still respond while in GL mode.
            if (HasMagReleaseButton)
            {
                // In streamlined mode the A/X button releases the magazine. Otherwise the touchpad
                // must be pressed beyond 0.2 from center within 45 degrees of straight down. For
                // example, (0, -0.5) and (0.5, -0.5) both release, while (0.6, -0.3), at about 63
                // degrees, does not.
                if (hand.IsInStreamlinedMode)
                {
                    if (hand.Input.AXButtonDown) ReleaseMag();
                    if (hand.Input.AXButtonPressed) IsMagReleaseButtonHeld = true;
                }
                else
                {
                    Vector2 t = hand.Input.TouchpadAxes;
                    if (hand.Input.TouchpadDown && t.magnitude > 0.2f && Vector2.Angle(t, Vector2.down) <= 45f)
                        ReleaseMag();
                    if (hand.Input.TouchpadPressed && t.magnitude > 0.2f && Vector2.Angle(t, Vector2.down) <= 45f)
                        IsMagReleaseButtonHeld = true;
                }
            }

            // Hand off to the GL sub-weapon.
            GL.ProcessInput(hand, true, this);

            // Lock GL into single-fire mode
            // The single-fire index is written after the launcher processes input each frame,
            // which overrides any mode change made there.
            if (m_glSingleIdx >= 0)
            {
                SetPrivateField(GL, "m_fireSelectorMode", m_glSingleIdx);
            }

            // Reset GL's trigger-reset guard when the trigger is visibly released
            if (hand.Input.TriggerFloat < 0.15f)
            {
                SetPrivateField(GL, "m_hasTriggerReset", true);
            }
        }
        else
        {
            // Force GL back to Safe while in rifle mode
            if (GL != null)
            {
                // If the launcher has no safe mode, index 0 is used instead.
                SetPrivateField(GL, "m_fireSelectorMode", (m_glSafeIdx < 0) ? 0 : m_glSafeIdx);
            }

            // Force main weapon fire selector to match selector state
            int mainIdxCorrect = GetMainIdxForCurrentState();
            if (mainIdxCorrect >= 0)
            {
                SetPrivateField(this, "m_fireSelectorMode", mainIdxCorrect);
            }

            // The modes are forced before this call so the base update reads the selector's mode
            // rather than a stale one.
            base.UpdateInteraction(hand);
            // The trigger pose is set again after the base update, so it follows the raw trigger
            // value in every rifle mode.
            if (HasTrigger && Trigger != null)
            {
                float triggerFloat = hand.Input.TriggerFloat;
                SetAnimatedComponent(Trigger, Mathf.Lerp(Trigger_ForwardValue, Trigger_RearwardValue, triggerFloat), TriggerInterpStyle, TriggerAxis);
            }
        }
    }

    /// <summary>
    /// GL and Safe both map to the rifle's safe index. The result is -1 when the rifle has no such
    /// mode.
    /// </summary>
    private int GetMainIdxForCurrentState()
    {
        switch (m_selectorPos)
        {
            case SelectorPosition.Semi:
                return m_mainSingleIdx;
            case SelectorPosition.Auto:
                return m_mainFullAutoIdx;
            default:
                return m_mainSafeIdx;
        }
    }

    // =========================================================
    // BASE-ONLY UPDATE — updates held state, trigger tracking and
    // trigger animation without bolt / selector behavior.
    // =========================================================
    private void UpdateInteraction_BaseOnly(FVRViveHand hand)
    {
        // Sets only the held state, hand and trigger fields the base update would otherwise keep
        // current, so they stay valid while in GL mode.
        IsHeld = true;
        m_hand = hand;
        if (!m_hasTriggeredUpSinceBegin && m_hand.Input.TriggerFloat < 0.15f)
        {
            m_hasTriggeredUpSinceBegin = true;
        }
        // The trigger cooldown keeps counting down in GL mode, so it is not left pending when the
        // rifle is selected again.
        if (triggerCooldown > 0f)
        {
            triggerCooldown -= Time.deltaTime;
        }
        if (HasTrigger && Trigger != null)
        {
            float triggerFloat = hand.Input.TriggerFloat;
            SetAnimatedComponent(Trigger, Mathf.Lerp(Trigger_ForwardValue, Trigger_RearwardValue, triggerFloat), TriggerInterpStyle, TriggerAxis);
        }
    }

    // =========================================================
    // SELECTOR CONTROL
    // =========================================================
    private bool ShouldAdvanceSelector(FVRViveHand hand)
    {
        if (hand.IsInStreamlinedMode)
        {
            // The B/Y button advances the selector in streamlined mode. Otherwise a touchpad press
            // beyond 0.2 from center within 45 degrees of straight left advances it.
            return hand.Input.BYButtonDown;
        }
        else
        {
            Vector2 touchpad = hand.Input.TouchpadAxes;
            return hand.Input.TouchpadDown && touchpad.magnitude > 0.2f && Vector2.Angle(touchpad, Vector2.left) <= 45f;
        }
    }

    private void AdvanceSelector()
    {
        SelectorPosition oldPos = m_selectorPos;
        // For example, Auto (2) plus 1 is 3, which is GL, and GL (3) plus 1 is 4, which wraps
        // modulo 4 to 0, Safe.
        m_selectorPos = (SelectorPosition)(((int)m_selectorPos + 1) % 4);

        // The launcher sound plays on Auto to GL and GL to Safe; every other step plays the rifle
        // sound.
        AudioEvent clip = (m_selectorPos == SelectorPosition.GL || oldPos == SelectorPosition.GL)
            ? GLSwitchSound
            : RifleSwitchSound;

        if (clip != null)
        {
            SM.PlayGenericSound(clip, base.transform.position);
        }

        ApplySelectorState();

        if (m_selectorPos == SelectorPosition.GL && GL != null)
        {
            // Marking the trigger reset on entry lets a pull made right after switching be seen as
            // fresh.
            SetPrivateField(GL, "m_hasTriggerReset", true);
        }

        if (DebugSelector)
        {
            Debug.Log("[OICW] Selector -> " + m_selectorPos);
        }
    }

    /// <summary>
    /// In Safe, Semi and Auto the launcher is on safe; in GL the rifle is on safe and the launcher
    /// on single.
    /// </summary>
    private void ApplySelectorState()
    {
        // Resolve target indices
        int mainIdx;
        int glIdx;
        switch (m_selectorPos)
        {
            case SelectorPosition.Safe:
                mainIdx = m_mainSafeIdx;
                glIdx = m_glSafeIdx;
                break;
            case SelectorPosition.Semi:
                mainIdx = m_mainSingleIdx;
                glIdx = m_glSafeIdx;
                break;
            case SelectorPosition.Auto:
                mainIdx = m_mainFullAutoIdx;
                glIdx = m_glSafeIdx;
                break;
            case SelectorPosition.GL:
                mainIdx = m_mainSafeIdx;
                glIdx = m_glSingleIdx;
                break;
            default:
                mainIdx = m_mainSafeIdx;
                glIdx = m_glSafeIdx;
                break;
        }

        SetMainSelector(mainIdx);
        SetGLSelector(glIdx);
        AnimateRifleSelector();
        AnimateGLSelector();
    }

    private void SetMainSelector(int idx)
    {
        // Indices that are negative or past the end of the modes array are ignored, leaving the
        // current mode as it is.
        if (idx < 0 || FireSelector_Modes == null || idx >= FireSelector_Modes.Length) return;
        SetPrivateField(this, "m_fireSelectorMode", idx);
        if (DebugSelector)
        {
            Debug.Log("[OICW] Main selector -> idx=" + idx + " (" + FireSelector_Modes[idx].ModeType + ")");
        }
    }

    private void SetGLSelector(int idx)
    {
        if (GL == null || idx < 0 || GL.FireSelector_Modes == null || idx >= GL.FireSelector_Modes.Length) return;
        SetPrivateField(GL, "m_fireSelectorMode", idx);
        if (DebugSelector)
        {
            Debug.Log("[OICW] GL selector -> idx=" + idx + " (" + GL.FireSelector_Modes[idx].ModeType + ")");
        }
    }

    // =========================================================
    // VISUAL ANIMATION
    // =========================================================
    private void AnimateRifleSelector()
    {
        if (RifleSelectorSwitch == null || RifleSelectorPositions == null) return;

        // GL shares visual 0 with Safe because the rifle is on safe in GL mode.
        int visualIdx;
        switch (m_selectorPos)
        {
            case SelectorPosition.Semi: visualIdx = 1; break;
            case SelectorPosition.Auto: visualIdx = 2; break;
            default: visualIdx = 0; break;
        }
        // If the positions array has fewer entries than needed, the switch keeps its last pose.
        if (visualIdx >= RifleSelectorPositions.Length) return;

        SetAnimatedComponent(RifleSelectorSwitch, RifleSelectorPositions[visualIdx], RifleSelectorInterpStyle, RifleSelectorAxis);
        if (DebugSelector)
        {
            Debug.Log("[OICW] RifleSelector visual=" + visualIdx + " angle=" + RifleSelectorPositions[visualIdx]);
        }
    }

    private void AnimateGLSelector()
    {
        if (GLSelectorSwitch == null || GLSelectorPositions == null || GLSelectorPositions.Length < 2) return;

        int visualIdx = (m_selectorPos == SelectorPosition.GL) ? 1 : 0;
        SetAnimatedComponent(GLSelectorSwitch, GLSelectorPositions[visualIdx], GLSelectorInterpStyle, GLSelectorAxis);
        if (DebugSelector)
        {
            Debug.Log("[OICW] GLSelector visual=" + visualIdx + " angle=" + GLSelectorPositions[visualIdx]);
        }
    }

    // =========================================================
    // UTILITY
    // =========================================================
    private void CacheSelectorIndices()
    {
        if (FireSelector_Modes != null)
        {
            // If several modes share a type, the last matching index is kept.
            for (int i = 0; i < FireSelector_Modes.Length; i++)
            {
                if (FireSelector_Modes[i].ModeType == FireSelectorModeType.Safe) m_mainSafeIdx = i;
                if (FireSelector_Modes[i].ModeType == FireSelectorModeType.Single) m_mainSingleIdx = i;
                if (FireSelector_Modes[i].ModeType == FireSelectorModeType.FullAuto) m_mainFullAutoIdx = i;
            }
        }

        if (GL != null && GL.FireSelector_Modes != null)
        {
            for (int i = 0; i < GL.FireSelector_Modes.Length; i++)
            {
                if (GL.FireSelector_Modes[i].ModeType == AttachableClosedBoltWeapon.FireSelectorModeType.Safe) m_glSafeIdx = i;
                if (GL.FireSelector_Modes[i].ModeType == AttachableClosedBoltWeapon.FireSelectorModeType.Single) m_glSingleIdx = i;
            }
        }

        if (DebugSelector)
        {
            Debug.Log("[OICW] Indices - MainSafe:" + m_mainSafeIdx + " MainSingle:" + m_mainSingleIdx +
                      " MainAuto:" + m_mainFullAutoIdx + " GLSafe:" + m_glSafeIdx + " GLSingle:" + m_glSingleIdx);
        }
    }

    private void SetPrivateField(object obj, string fieldName, object value)
    {
        if (obj == null) return;
        Type t = obj.GetType();
        FieldInfo field = null;
        // Type.GetField with NonPublic does not return private fields declared on base classes, so
        // each base type is searched until the field is found. The value must match the field's
        // type, or SetValue throws. A field that is not found is skipped silently unless debug
        // logging is on.
        while (t != null && field == null)
        {
            field = t.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
            t = t.BaseType;
        }
        if (field != null)
        {
            field.SetValue(obj, value);
        }
        else if (DebugSelector)
        {
            Debug.LogWarning("[OICW] SetPrivateField: field '" + fieldName + "' not found on " + obj.GetType().Name);
        }
    }
}
