/*
 * Each frame while held, this moves the PoseOverride to RearPosePoint's world position and
 * rotation, so the hand pose follows that point.
 */
using UnityEngine;
using FistVR;

public class AltGrip_Rear : FVRAlternateGrip
{
    [Header("Rear Grip Pose (world)")]
    public Transform RearPosePoint;

    public override void UpdateInteraction(FVRViveHand hand)
    {
        base.UpdateInteraction(hand);

        // Continuously write the rear world pose into the PoseOverride.
        if (PoseOverride != null && RearPosePoint != null)
        {
            PoseOverride.SetPositionAndRotation(RearPosePoint.position, RearPosePoint.rotation);
        }
    }
}
