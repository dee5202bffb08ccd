/*
 * Toggles a selector part between its starting local rotation and that rotation offset by
 * onRotation, driven by the hand holding the parent physical object. The toggle comes from B/Y in
 * streamlined mode or a touchpad press toward the left otherwise.
 */
using UnityEngine;
using FistVR;
public class FireAttachableFireSelector : MonoBehaviour
{
    [Header("Selector Settings")]
    public Transform selectorTransform;
    public Vector3 onRotation = new Vector3(0f, 45f, 0f);

    private Quaternion startRot;
    private bool isOn = false;
    private FVRPhysicalObject rootFPO;


    private void Awake()
    {
        if (selectorTransform == null)
            selectorTransform = transform;

        startRot = selectorTransform.localRotation;

        rootFPO = GetComponentInParent<FVRPhysicalObject>();
        if (rootFPO == null)
            Debug.LogError("[FireSelector] No FVRPhysicalObject found in parents!");
    }

    private void Update()
    {

            // While the object is not held Update returns here, so the rotation below is refreshed
            // only while held.
            if (rootFPO == null || !rootFPO.IsHeld || rootFPO.m_hand == null)
                return;

            FVRViveHand hand = rootFPO.m_hand;
            HandleInput(hand);
    

        // Update shared local rotation relative to start
        selectorTransform.localRotation = !isOn ? startRot : startRot * Quaternion.Euler(onRotation);
    }

    private void HandleInput(FVRViveHand hand)
    {
        HandInput input = hand.Input;

        // Streamlined Mode
        if (hand.IsInStreamlinedMode)
        {
            if (input.BYButtonDown) isOn = !isOn;
            return;
        }

        // Traditional touchpad left press
        if (input.TouchpadDown && input.TouchpadAxes.magnitude > 0.2f)
        {
            // A press counts only if it lies at least 0.2 from the touchpad centre and within 45
            // degrees of straight left; for example (-0.5, 0.3) is about 31 degrees off and
            // toggles.
            if (Vector2.Angle(input.TouchpadAxes, Vector2.left) <= 45f)
            {
                isOn = !isOn;
            }
        }
    }
}
