/*
 * Slides a firearm chamber along its local z between two end points as the player drags it.
 * Reaching the rear ejects the chambered round, and reaching the front pulls in the nearest loose
 * round. Hand input only sets a target z (m_tarZ); FVRUpdate moves the chamber toward it,
 * reclassifies the slide state, and plays sounds, ejects or seats on each state change. Seating
 * runs through coroutines: SeatWhenReady waits out the post-eject window and checks that the
 * chamber is empty, then the internal seat routine sets the round and later destroys the loose
 * object. Awake subscribes to the scene's shot-fired event and OnDestroy removes that
 * subscription.
 */
using FistVR;
using System.Collections;
using UnityEngine;
using System;

namespace DalteNo
{

public class ChamberShellInsertEject : FVRInteractiveObject
    {
        public enum ChamberSlideState
        {
            In,
            Middle,
            Out
        }

        /// <summary>
        /// When true, firing this weapon snaps the chamber back to the rear point and marks it Out,
        /// without ejecting anything (see ShotFired).
        /// </summary>
        public bool IsCaseless = false;

        /// <summary>
        /// Slide position class, recomputed in FVRUpdate from the chamber z; it starts Out,
        /// matching the rear z that Awake gives m_curZ.
        /// </summary>
        public CarlGustafShellInsertEject.ChamberSlideState CSState = CarlGustafShellInsertEject.ChamberSlideState.Out;

        //Audio
        public AudioEvent AudEvent_ShellInStart;
        public AudioEvent AudEvent_ShellIn;

        public AudioEvent AudEvent_ShellOutStart;
        public AudioEvent AudEvent_ShellOut;

        /// <summary>
        /// Only the local z of these points bounds the slide, and Back z is expected to be the
        /// lower bound of the clamp in UpdateInteraction.
        /// </summary>
        public Transform ChamberPoint_Back;
        public Transform ChamberPoint_Forward;
        /// <summary>
        /// Distance to an end point that counts as reaching it; EndInteraction snaps to an end
        /// within twice this, which is 0.04 by default.
        /// </summary>
        public float ZThreshold = 0.02f;

        /// <summary>
        /// m_curZ is the chamber's current local z and m_tarZ the z it moves toward; m_timeHeld
        /// counts seconds since the last grab began and gates ejection.
        /// </summary>
        private float m_curZ;
        private float m_tarZ;
        private float m_timeHeld;

        public FVRFireArmChamber Chamber;

        //BO mid chamber check
        private BreakActionWeapon BOWeapon;
        /// <summary>
        /// Refreshed from the break-action latch on every FVRUpdate, and read by IsInteractable.
        /// </summary>
        private bool BOWeaponHingeOpen = false;

        /// <summary>
        /// Seconds after an ejection during which SeatWhenReady holds off seating.
        /// </summary>
        public float PostEjectLock = 0.2f;

        /// <summary>
        /// In this class it is set only by TryEjectSpentRound; starting at -10 keeps the lock
        /// window already expired at scene start.
        /// </summary>
        private float m_lastEjectTime = -10f;

        /// <summary>
        /// Chooses which axis of the chamber transform TryEjectSpentRound throws the round along;
        /// GetEjectDirection maps it to a world direction.
        /// </summary>
        public enum EjectAxisType
        {
            LocalForward,
            LocalBack,
            LocalRight,
            LocalLeft,
            LocalUp,
            LocalDown
        }


        /// <summary>
        /// Removes the handler added in Awake, so the scene event stops calling into this object
        /// after it is destroyed.
        /// </summary>
        public void OnDestroy()
        {
            base.OnDestroy();
            GM.CurrentSceneSettings.ShotFiredEvent -= ShotFired;
        }

        private void ShotFired(FVRFireArm firearm)
        {
            // Reacts only to shots from the firearm that owns this chamber, and only when
            // IsCaseless is set.
            if (firearm == Chamber.Firearm && IsCaseless)
            {
                // Snaps both the transform and the tracked z to the rear point, so FVRUpdate sees
                // no gap and plays no transition for this move.
                this.Chamber.transform.localPosition = new Vector3(this.Chamber.transform.localPosition.x,
                    this.Chamber.transform.localPosition.y, this.ChamberPoint_Back.localPosition.z);
                this.m_curZ = this.ChamberPoint_Back.localPosition.z;
                this.m_tarZ = this.m_curZ;
                this.CSState = CarlGustafShellInsertEject.ChamberSlideState.Out;
            }
        }

        public override void Awake()
        {
            base.Awake();
            // Start at the rear point with no pending motion.
            this.m_curZ = this.ChamberPoint_Back.localPosition.z;
            this.m_tarZ = this.m_curZ;
            GM.CurrentSceneSettings.ShotFiredEvent += ShotFired;
            // Null when the firearm is not a break-action weapon, which turns off the hinge checks
            // in IsInteractable and FVRUpdate.
            BOWeapon = this.Chamber.Firearm as BreakActionWeapon;
        }

        public override bool IsInteractable()
        {
            // Grabbable only while the chamber holds a round, and on a break-action weapon only
            // while its hinge is unlatched.
            return this.Chamber.IsFull && (this.BOWeaponHingeOpen || BOWeapon == null);
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {

            base.UpdateInteraction(hand);
            // Converts the hand position into the firearm's local space and clamps its z to the
            // end points; e.g. points at 0 and 0.3 with the hand at 0.5 give a target of 0.3.
            this.m_tarZ = Mathf.Clamp(
                this.Chamber.Firearm.transform.InverseTransformPoint(hand.Input.Pos).z,
                ChamberPoint_Back.localPosition.z,
                ChamberPoint_Forward.localPosition.z
            );
        }

        public override void EndInteraction(FVRViveHand hand)
        {
            base.EndInteraction(hand);
            // On release, snaps to an end point within 2 × ZThreshold; otherwise the target stays
            // at the last hand z. Example: points 0 and 0.3, ZThreshold 0.02, chamber at 0.03 →
            // 0.03 < 0.04, so it settles at 0.
            float distToBack = Mathf.Abs(this.m_curZ - this.ChamberPoint_Back.localPosition.z);
            float distToForward = Mathf.Abs(this.m_curZ - this.ChamberPoint_Forward.localPosition.z);
            if (distToBack < this.ZThreshold * 2f)
            {
                this.m_tarZ = this.ChamberPoint_Back.localPosition.z;
            }
            else if (distToForward < this.ZThreshold * 2f)
            {
                this.m_tarZ = this.ChamberPoint_Forward.localPosition.z;
            }
        }

        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            // Restarting the timer here means an eject needs the current grab to have lasted more
            // than 0.2 s.
            this.m_timeHeld = 0f;
        }


        public override void FVRUpdate()
        {
            base.FVRUpdate();
            // Accumulates on every call, held or not, so it measures time since the last
            // BeginInteraction.
            this.m_timeHeld += Time.deltaTime;
            // The movement and state changes below run only while the chamber is more than 0.001
            // from its target; the hinge refresh after them runs every frame.
            if (Mathf.Abs(this.m_curZ - this.m_tarZ) > 0.001f)
            {
                // Moves at 1 unit per second however fast the hand moves, so a 0.3 travel takes
                // 0.3 s.
                this.m_curZ = Mathf.MoveTowards(this.m_curZ, this.m_tarZ, Time.deltaTime);
                this.Chamber.transform.localPosition = new Vector3(
                    this.Chamber.transform.localPosition.x,
                    this.Chamber.transform.localPosition.y,
                    this.m_curZ
                );
                float distToBack = Mathf.Abs(this.m_curZ - this.ChamberPoint_Back.localPosition.z);
                float distToForward = Mathf.Abs(this.m_curZ - this.ChamberPoint_Forward.localPosition.z);
                // The previous state is kept so the branches below act once per transition rather
                // than every frame.
                CarlGustafShellInsertEject.ChamberSlideState prevState = this.CSState;
                // The rear point is checked first, so if both points lie within ZThreshold of the
                // chamber it counts as Out.
                if (distToBack < this.ZThreshold)
                {
                    this.CSState = CarlGustafShellInsertEject.ChamberSlideState.Out;
                }
                else if (distToForward < this.ZThreshold)
                {
                    this.CSState = CarlGustafShellInsertEject.ChamberSlideState.In;
                }
                else
                {
                    this.CSState = CarlGustafShellInsertEject.ChamberSlideState.Middle;
                }

                // ---------- OUT transition (eject) ----------
                if (this.CSState == CarlGustafShellInsertEject.ChamberSlideState.Out && prevState != CarlGustafShellInsertEject.ChamberSlideState.Out)
                {
                    SM.PlayGenericSound(this.AudEvent_ShellOut, base.transform.position);

                    // If the slide reaches the rear within 0.2 s of the grab, the sound plays but
                    // the round stays; otherwise the round leaves from the rear point at 0.1 along
                    // that point's forward.
                    if (this.m_timeHeld > 0.2f)
                    {
                        // Eject the round
                        FVRFireArmRound ejectedRound = this.Chamber.EjectRound(
                            ChamberPoint_Back.position,
                            ChamberPoint_Back.forward * 0.1f,
                            Vector3.zero,
                            false);

                        // Passthrough if player is holding it
                        if (base.IsHeld && ejectedRound != null)
                        {
                            // Switches the current hand's interactable to the ejected round and
                            // begins its interaction, so the grab moves from the chamber to the
                            // round.
                            FVRViveHand hand = m_hand;
                            hand.ForceSetInteractable(ejectedRound);
                            ejectedRound.BeginInteraction(hand);
                        }
                    }
                }
                // ---------- IN transition (load new round from player) ----------
                else if (this.CSState == CarlGustafShellInsertEject.ChamberSlideState.In && prevState != CarlGustafShellInsertEject.ChamberSlideState.In)
                {
                    SM.PlayGenericSound(this.AudEvent_ShellIn, base.transform.position);
                
                    // Any exception while searching or scheduling is logged and swallowed, so the
                    // rest of the update still runs.
                    try
                    {
                        // Check the area near the chamber for loose casings
                        Collider[] nearby = Physics.OverlapSphere(
                            Chamber.transform.position,
                            0.12f // radius around the chamber to detect
                        );

                        // Holds the nearest round found within the 0.12 sphere, or null if there
                        // is none.
                        FVRFireArmRound roundToSeat = null;
                        float closestDistance = float.MaxValue;

                        foreach (var col in nearby)
                        {
                            if (col == null) continue;

                            // GetComponentInParent also checks the collider's own object, so any
                            // collider on or under a round counts; a round with several colliders
                            // is measured once per collider.
                            var candidate = col.GetComponentInParent<FVRFireArmRound>();
                            if (candidate == null) continue;

                            // Distance is taken from the round's transform rather than the hit
                            // collider, so the pick goes by round origin.
                            float dist = Vector3.Distance(candidate.transform.position, Chamber.transform.position);
                            if (dist < closestDistance)
                            {
                                closestDistance = dist;
                                roundToSeat = candidate;
                            }
                        }

                        if (roundToSeat != null)
                        {
                            // Break interaction if held
                            if (roundToSeat.IsHeld)
                            {
                                // A held round is released from the hand first; an exception here
                                // is ignored and the seat is still scheduled, exactly as for a
                                // loose round.
                                try { roundToSeat.ForceBreakInteraction(); }
                                catch { }

                                // Wait until chamber ready & lock timeout
                                StartCoroutine(SeatWhenReady(roundToSeat));
                            }
                            else
                            {
                                // Not held — schedule seat for when chamber ready
                                StartCoroutine(SeatWhenReady(roundToSeat));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Debug.LogWarning("[ChamberShellInsertEject] Seat attempt failed: " + ex.Message);
                    }

                }
                // ---------- Start transitions ----------
                else if (this.CSState == CarlGustafShellInsertEject.ChamberSlideState.Middle && prevState == CarlGustafShellInsertEject.ChamberSlideState.In)
                {
                    // Leaving the front point plays the eject-start sound; leaving the rear point
                    // plays the load-start sound.
                    SM.PlayGenericSound(this.AudEvent_ShellOutStart, base.transform.position);
                }
                else if (this.CSState == CarlGustafShellInsertEject.ChamberSlideState.Middle && prevState == CarlGustafShellInsertEject.ChamberSlideState.Out)
                {
                    SM.PlayGenericSound(this.AudEvent_ShellInStart, base.transform.position);
                }
            }

            // BO hinge-open check
            if (BOWeapon != null)
            {
                // An unlatched hinge is what lets IsInteractable allow grabbing on a
                // break-action weapon.
                if (!BOWeapon.m_isLatched)
                {
                    this.BOWeaponHingeOpen = true;
                }
                else this.BOWeaponHingeOpen = false;
            }
        }


        /// <summary>
        /// Ejects the chambered round only if the chamber exists, is full and the round is spent,
        /// then records the time for SeatWhenReady's lock. Exceptions are logged, not rethrown.
        /// </summary>
        public void TryEjectSpentRound(
            EjectAxisType axis = EjectAxisType.LocalBack,
            float offset = 0.06f,
            Vector3 ejectVelocity = default,
            Vector3 ejectAngular = default)
        {
            try
            {
                if (Chamber == null) return;
                // Only eject if chamber has a seated round and it's spent
                if (!Chamber.IsFull) return;
                if (!Chamber.IsSpent) return;

                // sensible defaults if zero
                if (ejectVelocity == default(Vector3)) ejectVelocity = new Vector3(0f, 0f, 0.12f);
                if (ejectAngular == default(Vector3)) ejectAngular = Vector3.zero;

                // When the velocity argument is zero, (0, 0, 0.12) is used: z is the speed along
                // the eject direction, y is along chamber up and x is along chamber right.
                Vector3 dir = GetEjectDirection(Chamber.transform, axis);

                // Position the round slightly beyond the chamber exit so it doesn't reseat
                Vector3 startPos = Chamber.transform.position + (dir * Mathf.Abs(offset));

                // Build velocity vector along chosen axis plus up/side components
                Vector3 vel = (dir * Mathf.Abs(ejectVelocity.z)) + (Chamber.transform.up * ejectVelocity.y) + (Chamber.transform.right * ejectVelocity.x);

                // The round starts |offset| beyond the chamber along dir, e.g. LocalBack with 0.06
                // starts it 0.06 behind the chamber origin at 0.12 along dir. Absolute values keep
                // both pointing along dir even when given negative.
                FVRFireArmRound ejected = Chamber.EjectRound(startPos, vel, ejectAngular, false);

                // The lock timestamp is updated only when a round actually came out.
                if (ejected != null)
                {
                    // mark eject time so other logic can respect it
                    m_lastEjectTime = Time.time;
                    Debug.Log("[ChamberShellInsertEject] Ejected round. mark lastEjectTime=" + m_lastEjectTime);
                }
                else
                {
                    Debug.LogWarning("[ChamberShellInsertEject] EjectRound returned null.");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ChamberShellInsertEject] TryEjectSpentRound failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Seats the round using the rear end point's pose, falls back to the two-argument SetRound
        /// if that overload throws, then schedules removal of the loose round object after 0.15 s.
        /// </summary>
        private void SeatRoundAnimatedFromBack_Internal(FVRFireArmRound round)
        {
            if (round == null || Chamber == null) return;
            try
            {
                Vector3 startPos = ChamberPoint_Back.position;
                Quaternion startRot = ChamberPoint_Back.rotation;
                Debug.Log("[ChamberShellInsertEject] SeatRoundAnimatedFromBack: calling Chamber.SetRound(startPos=" + startPos + ")");

                try
                {
                    Chamber.SetRound(round, startPos, startRot);
                }
                catch
                {
                    try { Chamber.SetRound(round, false); } catch { }
                }

                // Scheduled even if both SetRound calls failed; the destroy coroutine leaves alone
                // any round that is held at that time.
                StartCoroutine(DestroyPhysicalRoundAfterDelay(round, 0.15f));
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[ChamberShellInsertEject] SeatRoundAnimatedFromBack_Internal failed: " + ex.Message);
            }
        }


        /// <summary>
        /// Returns the world direction of the chosen local axis of t; the default branch covers
        /// values outside the enum.
        /// </summary>
        private Vector3 GetEjectDirection(Transform t, EjectAxisType axis)
        {
            switch (axis)
            {
                case EjectAxisType.LocalForward: return t.forward;
                case EjectAxisType.LocalBack: return -t.forward;
                case EjectAxisType.LocalRight: return t.right;
                case EjectAxisType.LocalLeft: return -t.right;
                case EjectAxisType.LocalUp: return t.up;
                case EjectAxisType.LocalDown: return -t.up;
                default: return -t.up;
            }
        }

        /// <summary>
        /// Waits out any post-eject lock, then seats only if the round still exists and the chamber
        /// has no round.
        /// </summary>
        private IEnumerator SeatWhenReady(FVRFireArmRound round)
        {
            // ensure round still exists
            if (round == null || Chamber == null) yield break;

            // If we ejected very recently, wait until same-frame race resolved.
            float waitExtra = 0f;
            float now = Time.time;
            // Example: eject at 5.00 s, PostEjectLock 0.2, now 5.05 → unlockTime 5.20, so seating
            // waits 0.15 s.
            float unlockTime = m_lastEjectTime + PostEjectLock;

            // If we are inside the post-eject lock window, wait until lock ends
            if (now < unlockTime)
            {
                waitExtra = (unlockTime - now);
                Debug.Log("[ChamberShellInsertEject] Delaying seat for " + waitExtra + "s to avoid race with eject");
                yield return new WaitForSeconds(waitExtra);
            }

            // Checked again after the wait, because the round object may have been destroyed in
            // the meantime.
            if (round == null) yield break;

            // SAFETY: if chamber already has a round (maybe external), don't override
            if (Chamber.IsFull && Chamber.GetRound() != null)
            {
                Debug.Log("[ChamberShellInsertEject] Seat aborted: Chamber already has round.");
                yield break;
            }

            // Call helper (which will still animate & then destroy)
            SeatRoundAnimatedFromBack_Internal(round);
        }


        // destroys the physical round object after delay so engine-spawned round can remain
        private IEnumerator DestroyPhysicalRoundAfterDelay(FVRFireArmRound round, float delay)
        {
            // wait the animation / delay time
            float t = 0f;
            // Adds frame time until the delay has passed; stops early if the round is destroyed.
            while (round != null && t < delay)
            {
                t += Time.deltaTime;
                yield return null;
            }

            try
            {
                // A round the player has picked up again in the meantime is left in place.
                if (round != null && !round.IsHeld)
                {
                    // destroy the physical instance; engine should have a second representation in chamber
                    UnityEngine.Object.Destroy(round.gameObject);
                }
            }
            catch { }
        }
    }


}
