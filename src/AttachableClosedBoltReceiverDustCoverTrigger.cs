/*
 * Animates a hinged dust cover between a closed and an open angle about its local Z axis, toggling
 * it on each press and forcing it open whenever the bolt leaves its forward position. Open and
 * Close only change the logical state, target angle and speed and play a sound, while FVRUpdate
 * moves the geometry toward the target each frame. SnapToClosedForNewSide swaps in new geometry
 * and angles and closes the cover at once, with no animation or sound.
 */
using UnityEngine;
using FistVR;

public class AttachableClosedBoltReceiverDustCoverTrigger : FVRInteractiveObject
{
	public AttachableClosedBolt Bolt;
	public Transform DustCoverGeo;
	public float OpenRot;
	public float ClosedRot;

	public AudioEvent AudEvent_CoverOpen;
	public AudioEvent AudEvent_CoverClose;

	[Header("Debug")]
	public bool DebugDustCover = false;


	/// <summary>
	/// m_isOpen is the logical state and m_tarRot follows it at once, while m_curRot is the angle
	/// actually shown and trails behind during animation.
	/// </summary>
	public bool m_isOpen;
	public float m_curRot;
	public float m_tarRot;
	/// <summary>
	/// Open and Close overwrite this value, so the cover always swings at 1900 degrees per second
	/// when opening and 800 when closing.
	/// </summary>
	public float RotSpeed = 360f;
	public override void Awake()
	{
		base.Awake();
		// Current and target start equal, so nothing animates until the first Open or Close.
		m_curRot = ClosedRot;
		m_tarRot = ClosedRot;

		if (DebugDustCover)
			Debug.Log("[DustCoverTrigger] Awake - ClosedRot=" + ClosedRot + " OpenRot=" + OpenRot + " Geo=" + (DustCoverGeo != null ? DustCoverGeo.name : "NULL"));
	}

	public override void SimpleInteraction(FVRViveHand hand)
	{
		base.SimpleInteraction(hand);
		ToggleDustCoverState();
	}

	private void ToggleDustCoverState()
	{
		if (m_isOpen)
			Close();
		else
			Open();
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();

		// This runs every frame, so closing the cover while the bolt is back reopens it on the
		// next frame, with the open sound.
		if (!m_isOpen && Bolt != null && Bolt.CurPos != AttachableClosedBolt.BoltPos.Forward)
		{
			if (DebugDustCover)
				Debug.Log("[DustCoverTrigger] Bolt not forward - forcing Open. BoltPos=" + Bolt.CurPos);
			Open();
		}

		// The geometry is written only while the angle is still moving. For example, opening from
		// 0 to 90 degrees at 1900 degrees per second and 90 frames per second moves about 21
		// degrees a frame, which takes five frames.
		if (Mathf.Abs(m_tarRot - m_curRot) > 0.01f)
		{
			m_curRot = Mathf.MoveTowards(m_curRot, m_tarRot, Time.deltaTime * RotSpeed);
			// The X and Y angles are always forced to zero.
			DustCoverGeo.localEulerAngles = new Vector3(0f, 0f, m_curRot);
			if (DebugDustCover)
				Debug.Log("[DustCoverTrigger] Animating - curRot=" + m_curRot + " tarRot=" + m_tarRot + " Geo=" + DustCoverGeo.name);
		}
	}

	public void Open()
	{
		// The guard stops the sound from replaying when FVRUpdate calls Open every frame while the
		// bolt is back.
		if (!m_isOpen)
		{
			m_isOpen = true;
			m_tarRot = OpenRot;
			RotSpeed = 1900f;
			if (DebugDustCover)
				Debug.Log("[DustCoverTrigger] Open() - tarRot=" + m_tarRot + " curRot=" + m_curRot + " Geo=" + (DustCoverGeo != null ? DustCoverGeo.name : "NULL"));
			// Open and Close reach Bolt.Weapon to play their sound, so Bolt must be assigned
			// before either is called.
			Bolt.Weapon.PlayAudioAsHandling(AudEvent_CoverOpen, base.transform.position);
		}
	}

	public void Close()
	{
		if (m_isOpen)
		{
			m_isOpen = false;
			m_tarRot = ClosedRot;
			RotSpeed = 800f;
			if (DebugDustCover)
				Debug.Log("[DustCoverTrigger] Close() - tarRot=" + m_tarRot + " curRot=" + m_curRot + " Geo=" + (DustCoverGeo != null ? DustCoverGeo.name : "NULL"));
			Bolt.Weapon.PlayAudioAsHandling(AudEvent_CoverClose, base.transform.position);
		}
	}

    /// <summary>
    /// The cover closes instantly in its new pose. If the bolt is not forward, the next FVRUpdate
    /// opens it again.
    /// </summary>
    public void SnapToClosedForNewSide(Transform newGeo, float newClosedRot, float newOpenRot)
    {
        DustCoverGeo = newGeo;
        ClosedRot = newClosedRot;
        OpenRot = newOpenRot;
        m_isOpen = false;
        m_curRot = newClosedRot;
        m_tarRot = newClosedRot;
        if (DustCoverGeo != null)
            DustCoverGeo.localEulerAngles = new Vector3(0f, 0f, newClosedRot);
        if (DebugDustCover)
            Debug.Log("[DustCoverTrigger] SnapToClosedForNewSide - Geo=" + (newGeo != null ? newGeo.name : "NULL") + " ClosedRot=" + newClosedRot + " OpenRot=" + newOpenRot);
    }
}
