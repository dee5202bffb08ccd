/*
 * Lets an item be worn on either wrist: while held, bringing it within 0.1 m of the other hand's
 * palm marks that hand's wrist, and letting go there keeps it attached. FixedUpdate sets the
 * LeftOn and RightOn flags from the hold and, when the item is released unattached, returns it to
 * free physics. While a flag is set, Update pins the item to that hand every frame with physics
 * off and shows the grab handle, and grabbing that handle moves the hand onto the main item, which
 * detaches it. An optional quickbelt slot is tracked so its item is unparented from this object
 * once it leaves the slot.
 */
using FistVR;
using UnityEngine;

public class WristAttachmentLite : MonoBehaviour
{
    public FVRPhysicalObject mainObj;

    public FVRInteractiveObject grabInterface;

    public GameObject phys;

    public Collider mainCol;

    public Rigidbody mainRig;

    public GameObject posLeft;

    public GameObject posRight;

    public GameObject WatchGeo;

    public GameObject posMiddle;

    [Header("QB Slot (optional)")]
    public FVRQuickBeltSlot watchQBSlot;

    /// <summary>
    /// Last object seen in watchQBSlot, kept so it can be unparented after the slot empties.
    /// </summary>
    private FVRPhysicalObject _trackedSlotObject;

    public bool LeftOn = false;

    public bool RightOn = false;

    private void FixedUpdate()
    {
        // Track when item gets loaded into slot, then release when it clears
        if (watchQBSlot != null)
        {
            if (watchQBSlot.CurObject != null)
                _trackedSlotObject = watchQBSlot.CurObject;
            else if (_trackedSlotObject != null)
            {
                // Unparents only if the object is still under this one, keeping its world pose.
                if (_trackedSlotObject.transform.IsChildOf(transform))
                    _trackedSlotObject.transform.SetParent(null, true);
                _trackedSlotObject = null;
            }
        }

        // Normal wristwatch attach/detach logic
        if (mainObj.m_isHeld)
        {
            // Detached from any parent while held, keeping its world pose.
            if (mainObj.transform.parent != null)
                mainObj.transform.SetParent(null, true);

            // Held in Hands[0] and within 0.1 m of Hands[1]'s palm sets RightOn, which Update pins
            // to Hands[1]; 0.08 m away attaches, 0.12 m clears both flags. The flags are
            // recomputed every physics step, so the last step before release decides.
            if (mainObj.m_hand == GM.CurrentMovementManager.Hands[0])
            {
                if (Vector3.Distance(mainObj.gameObject.transform.position, GM.CurrentMovementManager.Hands[1].PalmTransform.position) < 0.1f)
                {
                    LeftOn = false;
                    RightOn = true;
                }
                else if (Vector3.Distance(mainObj.gameObject.transform.position, GM.CurrentMovementManager.Hands[1].PalmTransform.position) >= 0.1f)
                {
                    LeftOn = false;
                    RightOn = false;
                }
            }

            // Mirror case: held in Hands[1] near Hands[0]'s palm sets LeftOn, which Update pins to
            // Hands[0].
            if (mainObj.m_hand == GM.CurrentMovementManager.Hands[1])
            {
                if (Vector3.Distance(mainObj.gameObject.transform.position, GM.CurrentMovementManager.Hands[0].PalmTransform.position) < 0.1f)
                {
                    LeftOn = true;
                    RightOn = false;
                }
                else if (Vector3.Distance(mainObj.gameObject.transform.position, GM.CurrentMovementManager.Hands[0].PalmTransform.position) >= 0.1f)
                {
                    LeftOn = false;
                    RightOn = false;
                }
            }
        }
        else
        {
            // Released away from both wrists: the geometry goes back to the middle pose and
            // physics is restored.
            if (!RightOn && !LeftOn)
            {
                WatchGeo.transform.localPosition = posMiddle.transform.localPosition;
                WatchGeo.transform.localRotation = posMiddle.transform.localRotation;
                mainRig.isKinematic = false;
                mainCol.enabled = true;
                phys.SetActive(true);
            }

            // The handle shown while worn: its grab is broken and handed to mainObj, so the next
            // physics step sees mainObj held and recomputes the flags, and the handle is hidden
            // again.
            if (grabInterface.m_isHeld)
            {
                WatchGeo.transform.localPosition = posMiddle.transform.localPosition;
                WatchGeo.transform.localRotation = posMiddle.transform.localRotation;
                mainRig.isKinematic = false;
                mainCol.enabled = true;
                FVRViveHand hand = grabInterface.m_hand;
                grabInterface.ForceBreakInteraction();
                mainObj.BeginInteraction(hand);
                hand.ForceSetInteractable(mainObj);
                phys.SetActive(true);
                grabInterface.gameObject.SetActive(false);
            }
        }
    }

    private void Update()
    {
        // Runs every frame while worn so the item follows the hand; with the body kinematic, the
        // collider off and phys inactive, only this placement moves it.
        if (LeftOn && !RightOn && !mainObj.m_isHeld)
        {
            mainObj.gameObject.transform.position = GM.CurrentMovementManager.Hands[0].gameObject.transform.position;
            mainObj.gameObject.transform.rotation = GM.CurrentMovementManager.Hands[0].gameObject.transform.rotation;
            WatchGeo.transform.localPosition = posLeft.transform.localPosition;
            WatchGeo.transform.localRotation = posLeft.transform.localRotation;
            mainRig.isKinematic = true;
            mainCol.enabled = false;
            phys.SetActive(false);
            grabInterface.gameObject.SetActive(true);
        }

        if (RightOn && !LeftOn && !mainObj.m_isHeld)
        {
            mainObj.gameObject.transform.position = GM.CurrentMovementManager.Hands[1].gameObject.transform.position;
            mainObj.gameObject.transform.rotation = GM.CurrentMovementManager.Hands[1].gameObject.transform.rotation;
            WatchGeo.transform.localPosition = posRight.transform.localPosition;
            WatchGeo.transform.localRotation = posRight.transform.localRotation;
            mainRig.isKinematic = true;
            mainCol.enabled = false;
            phys.SetActive(false);
            grabInterface.gameObject.SetActive(true);
        }
    }
}
