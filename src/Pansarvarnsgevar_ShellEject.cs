/*
 * Lets a hand slide the chamber along the launcher's local Z between ChamberPoint_Back and
 * ChamberPoint_Forward, but only while TailLatch is Open. UpdateInteraction sets a target Z from
 * the hand, and FVRUpdate moves the chamber toward it. FVRUpdate also sorts the position into Out,
 * Middle or In using ZThreshold. On each change of state it plays a sound; reaching Out ejects the
 * round into the hand, and reaching In releases the grab. AutoEjectIfChambered snaps the slide
 * back and ejects the round directly.
 */
using FistVR;
using UnityEngine;

public class Pansarvarnsgevar_ShellEject : FVRInteractiveObject
{
	public enum ChamberSlideState
	{
		In,
		Middle,
		Out
	}

	public Pansarvarnsgevar_Launcher PG;

	public AudioEvent AudEvent_ShellInStart;

	public AudioEvent AudEvent_ShellIn;

	public AudioEvent AudEvent_ShellOutStart;

	public AudioEvent AudEvent_ShellOut;

	public Transform ChamberPoint_Back;

	public Transform ChamberPoint_Forward;

	public bool AllowEmptySlide = true;

	/// <summary>
	/// Starts as Out, which matches Awake placing m_curZ at the back point.
	/// </summary>
	public ChamberSlideState CSState = ChamberSlideState.Out;

	public Collider Col;

	/// <summary>
	/// Measured in local units; FVRUpdate uses it for state, and EndInteraction snaps within twice
	/// this distance.
	/// </summary>
	public float ZThreshold = 0.02f;

	private float m_curZ;

	private float m_tarZ;

	/// <summary>
	/// Reset on each grab but counted every frame, held or not.
	/// </summary>
	private float m_timeHeld;

	protected void Awake()
	{
		base.Awake();
		m_curZ = ChamberPoint_Back.localPosition.z;
		m_tarZ = m_curZ;
	}

	public override bool IsInteractable()
	{
		if (PG.TailLatch.LState != Pansarvarnsgevar_Latch.PGLatchState.Open)
		{
			return false;
		}
		if (!AllowEmptySlide && !PG.Chamber.IsFull)
		{
			return false;
		}
		return base.IsInteractable();
	}

	public void AutoEjectIfChambered()
	{
		if (PG.Chamber.IsFull)
		{
			SetSlideToBack();
			PG.PlayAudioAsHandling(AudEvent_ShellOut, base.transform.position);
			// The round leaves at the back point with a small velocity of 0.1 along that point's
			// forward axis, and the centre of mass is reapplied afterward.
			PG.Chamber.EjectRound(ChamberPoint_Back.transform.position, ChamberPoint_Back.forward * 0.1f, Vector3.zero, false);
			PG.FixCOM();
		}
	}

	private void SetSlideToBack()
	{
		m_curZ = ChamberPoint_Back.localPosition.z;
		m_tarZ = m_curZ;
		// Setting CSState to Out here means FVRUpdate sees no transition, so it does not eject or
		// play the sound a second time.
		PG.Chamber.transform.localPosition = new Vector3(PG.Chamber.transform.localPosition.x, PG.Chamber.transform.localPosition.y, m_curZ);
		CSState = ChamberSlideState.Out;
	}

	public override void UpdateInteraction(FVRViveHand hand)
	{
		base.UpdateInteraction(hand);
		// The hand position is converted into the launcher's local space. The clamp needs Back z
		// no greater than Forward z; for example, with back -0.3, forward 0 and the hand at -0.5,
		// the target becomes -0.3.
		float z = PG.transform.InverseTransformPoint(hand.Input.Pos).z;
		float clampedZ = Mathf.Clamp(z, ChamberPoint_Back.localPosition.z, ChamberPoint_Forward.localPosition.z);
		m_tarZ = clampedZ;
	}

	public override void EndInteraction(FVRViveHand hand)
	{
		base.EndInteraction(hand);
		// Uses where the chamber is, not the target. With ZThreshold 0.02, a chamber 0.03 from
		// forward snaps forward; beyond 0.04 from both ends, the target stays where the hand left
		// it.
		float distToBack = Mathf.Abs(m_curZ - ChamberPoint_Back.localPosition.z);
		float distToForward = Mathf.Abs(m_curZ - ChamberPoint_Forward.localPosition.z);
		if (distToBack < ZThreshold * 2f)
		{
			m_tarZ = ChamberPoint_Back.localPosition.z;
		}
		else if (distToForward < ZThreshold * 2f)
		{
			m_tarZ = ChamberPoint_Forward.localPosition.z;
		}
	}

	public override void BeginInteraction(FVRViveHand hand)
	{
		base.BeginInteraction(hand);
		m_timeHeld = 0f;
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();
		m_timeHeld += Time.deltaTime;
		// Does nothing once the chamber is within 0.001 of its target.
		if (Mathf.Abs(m_curZ - m_tarZ) <= 0.001f)
		{
			return;
		}
		// Moves at 1 unit per second, so a 0.3 slide takes 0.3 s.
		m_curZ = Mathf.MoveTowards(m_curZ, m_tarZ, Time.deltaTime);
		PG.Chamber.transform.localPosition = new Vector3(PG.Chamber.transform.localPosition.x, PG.Chamber.transform.localPosition.y, m_curZ);
		float distToBack = Mathf.Abs(m_curZ - ChamberPoint_Back.localPosition.z);
		float distToForward = Mathf.Abs(m_curZ - ChamberPoint_Forward.localPosition.z);
		ChamberSlideState prevState = CSState;
		// Out is tested first, so if both points are within the threshold, Out wins.
		CSState = distToBack < ZThreshold ? ChamberSlideState.Out : (distToForward < ZThreshold ? ChamberSlideState.In : ChamberSlideState.Middle);
		if (CSState == ChamberSlideState.Out && prevState != ChamberSlideState.Out)
		{
			PG.PlayAudioAsHandling(AudEvent_ShellOut, base.transform.position);
			// Ejects only after more than 0.2 s have passed since the last grab.
			if (m_timeHeld > 0.2f)
			{
				FVRFireArmRound round = PG.Chamber.EjectRound(ChamberPoint_Back.transform.position, ChamberPoint_Back.forward * 0.1f, Vector3.zero, false);
				// The ejected round is handed straight into the hand that is sliding.
				if (base.IsHeld && round != null)
				{
					FVRViveHand heldHand = m_hand;
					heldHand.ForceSetInteractable(round);
					round.BeginInteraction(heldHand);
				}
				PG.FixCOM();
			}
		}
		else if (CSState == ChamberSlideState.In && prevState != ChamberSlideState.In)
		{
			PG.PlayAudioAsHandling(AudEvent_ShellIn, base.transform.position);
			// Reaching In ends the grab, leaving the chamber at the forward point.
			ForceBreakInteraction();
			PG.FixCOM();
		}
		else if (CSState == ChamberSlideState.Middle && prevState == ChamberSlideState.In)
		{
			PG.PlayAudioAsHandling(AudEvent_ShellOutStart, base.transform.position);
		}
		else if (CSState == ChamberSlideState.Middle && prevState == ChamberSlideState.Out)
		{
			PG.PlayAudioAsHandling(AudEvent_ShellInStart, base.transform.position);
		}
	}
}
