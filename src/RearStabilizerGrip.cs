/*
 * Acts as an alternate grip at the rear of the rifle. It can be grabbed only while the primary
 * object is interactable, and it folds an active bipod on grab. BeginInteraction does the grab
 * setup itself instead of calling the base version, and the setup is the same whether or not the
 * primary is already held. UpdateInteraction lets go once the primary is neither held nor
 * alt-held.
 */
using FistVR;
using UnityEngine;

public class RearStabilizerGrip : FVRAlternateGrip
{
    public override bool IsInteractable()
    {
        // A null primary object makes the grip non-interactable.
        return PrimaryObject != null && PrimaryObject.IsInteractable();
    }

    public override void BeginInteraction(FVRViveHand hand)
    {
        // The argument is true only when the grip was not already held.
        PlayGrabSound(!IsHeld, hand);

        // Immediately close bipod if gun has one
        if (PrimaryObject is FVRFireArm fireArm)
        {
            // Deactivate is called only while the bipod is active.
            if (fireArm.Bipod != null && fireArm.Bipod.IsBipodActive)
            {
                fireArm.Bipod.Deactivate();
            }
        }

        m_wasGrabbedFromAttachableForegrip = false;
        m_lastGrabbedInGrip = null;
        if (PrimaryObject.IsHeld && !PrimaryObject.IsAltHeld)
        {
            m_hasTriggeredUpSinceBegin = false;
            // Moving to another hand first releases the grip from the hand that held it.
            if (IsHeld && m_hand != hand && m_hand != null)
            {
                m_hand.EndInteractionIfHeld(this);
            }
            IsHeld = true;
            m_hand = hand;
            triggerCooldown = 0.5f;
            if (m_grabPointTransform == null)
            {
                // The grab point is created once and then reused; it is parented to the grip and
                // set to the stored hand pose.
                m_grabPointTransform = new GameObject("interpRot").transform;
            }
            m_grabPointTransform.SetParent(base.Transform);
            m_grabPointTransform.position = m_handPos;
            m_grabPointTransform.rotation = m_handRot;
            m_pos_interp_tick = 0f;
            m_rot_interp_tick = 0f;
            if (FunctionalityEnabled)
            {
                // The primary object takes this grip as its AltGrip only when FunctionalityEnabled
                // is set.
                PrimaryObject.AltGrip = this;
            }
        }
        else
        {
            m_hasTriggeredUpSinceBegin = false;
            if (IsHeld && m_hand != hand && m_hand != null)
            {
                m_hand.EndInteractionIfHeld(this);
            }
            IsHeld = true;
            m_hand = hand;
            triggerCooldown = 0.5f;
            if (m_grabPointTransform == null)
            {
                m_grabPointTransform = new GameObject("interpRot").transform;
            }
            m_grabPointTransform.SetParent(base.Transform);
            m_grabPointTransform.position = m_handPos;
            m_grabPointTransform.rotation = m_handRot;
            m_pos_interp_tick = 0f;
            m_rot_interp_tick = 0f;
            if (FunctionalityEnabled)
            {
                PrimaryObject.AltGrip = this;
            }
        }
    }

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);
        // Stays held only while the primary object is held or alt-held; otherwise it breaks its
        // own interaction.
        if (PrimaryObject == null || PrimaryObject.IsHeld || PrimaryObject.IsAltHeld)
        {
            return;
        }
        ForceBreakInteraction();
    }
}
