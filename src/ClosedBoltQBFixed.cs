/*
 * Lets the hand holding a closed-bolt weapon jump onto its bolt and back when the game's
 * Quickbolting bolt-action option is chosen. A two-state flag drives it: when idle, an input while
 * the weapon is held moves the hand from the weapon onto the bolt; when active, the hand returns
 * to the weapon once the bolt, having left forward, reports it is forward again. The flag resets
 * whenever neither the weapon nor the bolt is held.
 */
using FistVR;
using UnityEngine;

public class ClosedBoltQBFixed : MonoBehaviour
{
    public ClosedBoltWeapon ClosedBoltWeapon;
    private bool _isQuickboltingActive = false;
    private bool _boltHasLeftForward = false;

    public void Update()
    {
        if (ClosedBoltWeapon == null || ClosedBoltWeapon.Bolt == null) return;

        FVRViveHand heldHand = ClosedBoltWeapon.m_hand;
        // During quickbolting the weapon has no hand but the bolt does, so this reset is skipped
        // until both are let go.
        if (heldHand == null && ClosedBoltWeapon.Bolt.m_hand == null)
        {
            _isQuickboltingActive = false;
            return;
        }

        if (!_isQuickboltingActive)
        {
            if (heldHand != null && GM.Options.QuickbeltOptions.BoltActionModeSetting == QuickbeltOptions.BoltActionMode.Quickbolting)
            {
                bool quickboltTriggered = false;

                if (heldHand.IsInStreamlinedMode)
                {
                    // In streamlined mode the trigger is B/Y on the other hand; otherwise it is a
                    // touchpad east press on the holding hand.
                    if (heldHand.OtherHand != null && heldHand.OtherHand.Input.BYButtonDown)
                    {
                        quickboltTriggered = true;
                    }
                }
                else
                {
                    if (heldHand.Input.TouchpadEastDown)
                    {
                        quickboltTriggered = true;
                    }
                }

                if (quickboltTriggered)
                {
                    heldHand.Buzz(heldHand.Buzzer.Buzz_BeginInteraction);
                    heldHand.HandMadeGrabReleaseSound();
                    
                    // The weapon's interaction ends before the bolt's begins, so the hand holds
                    // only the bolt; ForceSetInteractable then points the hand at the bolt.
                    heldHand.EndInteractionIfHeld(ClosedBoltWeapon);
                    ClosedBoltWeapon.EndInteraction(heldHand);
                    
                    ClosedBoltWeapon.Bolt.BeginInteraction(heldHand);
                    heldHand.ForceSetInteractable(ClosedBoltWeapon.Bolt);
                    
                    _isQuickboltingActive = true;
                    _boltHasLeftForward = false;
                }
            }
        }
        else
        {
            // The bolt rests forward when the switch is made, so it must be pulled back first.
            if (ClosedBoltWeapon.Bolt.CurPos != ClosedBolt.BoltPos.Forward)
            {
                _boltHasLeftForward = true;
            }
            // Hand control back to the weapon once the bolt is forward again
            else if (_boltHasLeftForward)
            {
                // The hand is read from the bolt, since the weapon has had no hand since the
                // switch.
                FVRViveHand boltHand = ClosedBoltWeapon.Bolt.m_hand;
                if (boltHand != null)
                {
                    boltHand.Buzz(boltHand.Buzzer.Buzz_BeginInteraction);
                    
                    ClosedBoltWeapon.Bolt.EndInteraction(boltHand);
                    ClosedBoltWeapon.BeginInteraction(boltHand);
                    
                    boltHand.ForceSetInteractable(ClosedBoltWeapon);
                    
                }
                
                // Reset even when no hand held the bolt, so the next input can start a new switch.
                _isQuickboltingActive = false;
            }
        }
    }
}
