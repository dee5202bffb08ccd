/*
 * Makes the anti-tank rifle's chamber part of the base firearm, sets the rigidbody's centre of
 * mass from COM, and poses the trigger and safety lever by hand each frame. UpdateInteraction
 * reads the holding hand: it toggles the safety and fires the chamber once per trigger pull.
 * Awake resolves both visuals, either by a name hint or by moving to a child that has a renderer,
 * records their base local pose, and turns off any enabled Animator above them. FVRUpdate opens the chamber only
 * while TailLatch is open and writes the trigger and safety values through ApplyAnimatedAxis.
 * LateUpdate writes the rotated parts' rotations again and starts a coroutine that checks them at
 * the end of the frame. Every written value replaces one axis of the stored base pose rather than
 * adding to it, so the base must be captured before the first write.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

public class Pansarvarnsgevar_Launcher : FVRFireArm
{
	/// <summary>
	/// Chooses whether a value is written into the part's local Euler angles or into its local
	/// position.
	/// </summary>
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

	public FVRFireArmChamber Chamber;

	public Pansarvarnsgevar_ShellEject ShellInsertEject;

	public Pansarvarnsgevar_Latch TailLatch;

	// --- Animation: Trigger ---
	public Transform Trigger;
	public AnimateMode TriggerAnimateMode = AnimateMode.Rotation;
	public Axis TriggerAxis = Axis.X;
	public float Trigger_ForwardValue = 0f;
	public float Trigger_RearwardValue;
	public float TriggerFiringThreshold = 0.8f;
	public float TriggerResetThreshold = 0.4f;

	// --- Animation: Safety ---
	public Transform SafetyLever;
	public bool SafetyOn = false;
	public AnimateMode SafetyAnimateMode = AnimateMode.Rotation;
	public Axis SafetyAxis = Axis.X;
	public float SafetyOnValue;
	public float SafetyOffValue;

	/// <summary>
	/// Runs from 0 to 1 and is lerped between Trigger_ForwardValue and Trigger_RearwardValue; for
	/// example forward 0, rearward 20 and 0.5 give 10 on TriggerAxis. m_lastTriggerFloat holds the
	/// value that was last applied.
	/// </summary>
	private float m_triggerFloat;
	private float m_lastTriggerFloat;
	private bool m_hasTriggerReset;

	// store base transform values so we can apply relative deltas
	private Vector3 m_triggerBaseLocalEuler;
	private Vector3 m_triggerBaseLocalPos;
	private Vector3 m_safetyBaseLocalEuler;
	private Vector3 m_safetyBaseLocalPos;

	public AudioEvent AudEvent_BackSound;

	public Transform COM;

	// Debug controls (set true in Inspector to enable verbose logging)
	public bool DebugSafetyInput = false;
	public bool DebugSafetyAnim = false;
	public bool DebugTriggerInput = false;
	public bool DebugTriggerAnim = false;

	// Any animator we disabled to allow manual transform control
	private List<Animator> m_disabledAnimators = new List<Animator>();
	/// <summary>
	/// Runs parallel to m_disabledAnimators, one entry per animator. An entry is added only when
	/// the animator is enabled, so every stored state is true.
	/// </summary>
	private List<bool> m_disabledAnimatorsPrevState = new List<bool>();

	protected void Awake()
	{
		// Runs the base setup before FChambers and RootRigidbody are used. COM must be assigned,
		// because it is read here without the null check that FixCOM makes.
		base.Awake();
		// Registering Chamber in FChambers makes it one of the chambers the base firearm knows
		// about.
		base.FChambers.Add(Chamber);
		base.RootRigidbody.centerOfMass = COM.localPosition;

		ValidateAndAssignVisual(ref Trigger, ref m_triggerBaseLocalEuler, ref m_triggerBaseLocalPos, "trigger");
		ValidateAndAssignVisual(ref SafetyLever, ref m_safetyBaseLocalEuler, ref m_safetyBaseLocalPos, "safety");
	}

	// Try to find a sensible transform if assigned object is invalid or has no renderer
	private void ValidateAndAssignVisual(ref Transform t, ref Vector3 baseEuler, ref Vector3 basePos, string hint)
	{
		// A missing reference is filled with the first transform, searched case-insensitively and
		// including the root and inactive children, whose name contains the hint. For example,
		// "trigger" matches "Trigger_Mesh".
		if (t == null)
		{
			Transform found = FindChildByNameHint(this.transform, hint);
			if (found != null) { t = found; Debug.Log($"[Pansarvarnsgevar_Launcher] Auto-assigned {hint} -> {found.name}"); }
		}

		if (t != null)
		{
			// Prefer a child mesh if the assigned transform has no renderer
			if (t.GetComponent<MeshRenderer>() == null && t.GetComponent<SkinnedMeshRenderer>() == null)
			{
				var mesh = FindFirstMeshChild(t);
				if (mesh != null)
				{
					Debug.Log($"[Pansarvarnsgevar_Launcher] Repointing {hint} to mesh child: {mesh.name}");
					t = mesh;
				}
			}

			// The base pose is captured after any repointing, so it belongs to the transform that
			// is actually driven.
			baseEuler = t.localEulerAngles;
			basePos = t.localPosition;

			// If an Animator on this object or its parents is driving this transform, disable it so we can control the transform.
			var animator = t.GetComponentInParent<Animator>();
			if (animator != null && animator.enabled)
			{
				m_disabledAnimators.Add(animator);
				m_disabledAnimatorsPrevState.Add(animator.enabled);
				animator.enabled = false;
				Debug.LogWarning($"[Pansarvarnsgevar_Launcher] Disabled Animator on '{animator.gameObject.name}' to allow manual trigger/safety animation. It will be restored on destroy.");
			}
		}
	}

	private Transform FindChildByNameHint(Transform root, string hint)
	{
		hint = hint.ToLowerInvariant();
		Transform[] children = root.GetComponentsInChildren<Transform>(true);
		foreach (Transform c in children)
		{
			// Returns the first match in hierarchy order, which can be root itself.
			if (c.name.ToLowerInvariant().Contains(hint)) return c;
		}
		return null;
	}

	private Transform FindFirstMeshChild(Transform root)
	{
		// A MeshRenderer is preferred over a SkinnedMeshRenderer, and root's own components count
		// as well.
		var mr = root.GetComponentInChildren<MeshRenderer>();
		if (mr != null) return mr.transform;
		var smr = root.GetComponentInChildren<SkinnedMeshRenderer>();
		if (smr != null) return smr.transform;
		return null;
	}

	public override void FVRUpdate()
	{
		base.FVRUpdate();

		// A null TailLatch keeps the chamber inaccessible.
		Chamber.IsAccessible = TailLatch != null && TailLatch.IsOpen();

		// Apply trigger animation (between forward and rearward values)
		float targetValue = Mathf.Lerp(Trigger_ForwardValue, Trigger_RearwardValue, m_triggerFloat);
		// The trigger is rewritten only when its value has moved more than 0.0001 since the last
		// write; for example, 0.5 to 0.50005 is skipped.
		float deltaTrig = Mathf.Abs(m_triggerFloat - m_lastTriggerFloat);
		if (deltaTrig > 0.0001f)
		{
			m_lastTriggerFloat = m_triggerFloat;
			ApplyAnimatedAxis(Trigger, TriggerAnimateMode, TriggerAxis, targetValue, m_triggerBaseLocalPos, m_triggerBaseLocalEuler);
			if (DebugTriggerAnim)
			{
				Debug.Log($"[Pansarvarnsgevar_Launcher] TriggerAnim applied - value={targetValue} m_triggerFloat={m_triggerFloat} target={(Trigger!=null?Trigger.name:"null")}");
			}
		}

		// Apply safety lever
		float safetyVal = SafetyOn ? SafetyOnValue : SafetyOffValue;
		// The safety is written every frame whether it changed or not. Without a SafetyLever,
		// nothing is posed.
		if (SafetyLever != null)
		{
			ApplyAnimatedAxis(SafetyLever, SafetyAnimateMode, SafetyAxis, safetyVal, m_safetyBaseLocalPos, m_safetyBaseLocalEuler);
			if (DebugSafetyAnim)
			{
				Debug.Log($"[Pansarvarnsgevar_Launcher] SafetyAnim applied - value={safetyVal} SafetyOn={SafetyOn} target={SafetyLever.name}");
			}
		}
	}

	public override void UpdateInteraction(FVRViveHand hand)
	{
		base.UpdateInteraction(hand);

		// The safety toggles on B/Y in streamlined mode; otherwise a touchpad press must lie beyond
		// 0.2 from the centre and within 45 degrees of straight left.
		Vector2 touch = hand.Input.TouchpadAxes;
		bool safetyPressed = hand.IsInStreamlinedMode
			? hand.Input.BYButtonDown
			: hand.Input.TouchpadDown && touch.magnitude > 0.2f && Vector2.Angle(touch, Vector2.left) <= 45f;
		if (safetyPressed)
		{
			SafetyOn = !SafetyOn;
			if (DebugSafetyInput) Debug.Log($"[Pansarvarnsgevar_Launcher] Safety toggled - SafetyOn={SafetyOn}");
		}

		m_triggerFloat = hand.Input.TriggerFloat;
		// The trigger re-arms at or below TriggerResetThreshold, so holding it past the firing
		// threshold gives one shot.
		if (m_triggerFloat <= TriggerResetThreshold)
		{
			m_hasTriggerReset = true;
		}
		if (m_triggerFloat >= TriggerFiringThreshold && m_hasTriggerReset && !SafetyOn)
		{
			m_hasTriggerReset = false;
			if (DebugTriggerInput) Debug.Log($"[Pansarvarnsgevar_Launcher] Trigger pulled - m_triggerFloat={m_triggerFloat} ChamberFull={Chamber.IsFull}");
			// The back sound plays only when the chamber held a live round.
			if (Chamber.Fire())
			{
				Fire(Chamber, GetMuzzle(), true, 1f);
				PlayAudioAsHandling(AudEvent_BackSound, base.transform.position);
			}
		}
	}

	// Ensure final rotation isn't overwritten by other systems: log if expected != actual next frame
	private void LateUpdate()
	{
		if (Trigger != null && TriggerAnimateMode == AnimateMode.Rotation)
		{
			// Runs after the Update phase and writes the rotation again from the base Euler; a
			// translated trigger keeps the position FVRUpdate gave it.
			Vector3 e = m_triggerBaseLocalEuler;
			float tval = Mathf.Lerp(Trigger_ForwardValue, Trigger_RearwardValue, m_triggerFloat);
			SetAxisValue(ref e, TriggerAxis, tval);
			Trigger.localEulerAngles = e;
			if (DebugTriggerAnim) Debug.Log($"[Pansarvarnsgevar_Launcher] LateUpdate applied Trigger.euler = {e} (value={tval})");
			// A new check coroutine starts every frame for each part.
			StartCoroutine(CheckOverwriteRotation(Trigger, Quaternion.Euler(e), "Launcher.Trigger"));
		}

		if (SafetyLever != null && SafetyAnimateMode == AnimateMode.Rotation)
		{
			Vector3 s = m_safetyBaseLocalEuler;
			float sval = SafetyOn ? SafetyOnValue : SafetyOffValue;
			SetAxisValue(ref s, SafetyAxis, sval);
			SafetyLever.localEulerAngles = s;
			if (DebugSafetyAnim) Debug.Log($"[Pansarvarnsgevar_Launcher] LateUpdate applied Safety.euler = {s} (value={sval}) target={SafetyLever.name}");
			StartCoroutine(CheckOverwriteRotation(SafetyLever, Quaternion.Euler(s), "Launcher.Safety"));
		}
	}

	// Apply value to a transform along an axis either by rotation or translation
	private void ApplyAnimatedAxis(Transform target, AnimateMode mode, Axis axis, float value, Vector3 basePos, Vector3 baseEuler)
	{
		if (target == null) { Debug.LogWarning("[Pansarvarnsgevar_Launcher] ApplyAnimatedAxis - target is null!"); return; }

		if (mode == AnimateMode.Rotation)
		{
			// start from the base rotation and modify only the chosen axis to avoid accumulating per-frame additions
			Vector3 e = baseEuler;
			SetAxisValue(ref e, axis, value);
			target.localEulerAngles = e;
		}
		else // Translation
		{
			Vector3 p = basePos;
			SetAxisValue(ref p, axis, value);
			target.localPosition = p;
		}
	}

	/// <summary>
	/// Only the chosen component changes; for example, (10, 0, 5) with Axis.Y and 30 becomes (10,
	/// 30, 5).
	/// </summary>
	private void SetAxisValue(ref Vector3 v, Axis axis, float value)
	{
		switch (axis)
		{
			case Axis.X: v.x = value; break;
			case Axis.Y: v.y = value; break;
			case Axis.Z: v.z = value; break;
		}
	}

	public void FixCOM()
	{
		if (COM == null || base.RootRigidbody == null)
		{
			Debug.LogWarning("[Pansarvarnsgevar_Launcher] FixCOM skipped: COM or RootRigidbody null");
			return;
		}

		base.RootRigidbody.centerOfMass = COM.localPosition;
	}

	private System.Collections.IEnumerator CheckOverwriteRotation(Transform t, Quaternion expected, string name)
	{
		// Waiting for the end of the frame lets every update, late update and animation step run
		// before the pose is compared.
		yield return new WaitForEndOfFrame();
		if (t == null) yield break;
		// Differences up to 0.1 degrees count as a match.
		if (Quaternion.Angle(t.localRotation, expected) > 0.1f)
		{
			Debug.LogWarning($"[Pansarvarnsgevar_Launcher] Transform overwritten next frame: {name} Expected={expected.eulerAngles} Actual={t.localEulerAngles}");
			// If we detect mismatch, search for any child with a renderer and re-apply to that
			var meshChild = t.GetComponentInChildren<MeshRenderer>();
			var skinned = t.GetComponentInChildren<SkinnedMeshRenderer>();
			Transform visualChild = null;
			if (meshChild != null) visualChild = meshChild.transform;
			else if (skinned != null) visualChild = skinned.transform;
			// GetComponentInChildren includes t itself, so if t carries a renderer, visualChild is
			// t and nothing is retargeted.
			if (visualChild != null && visualChild != t)
			{
				Debug.Log($"[Pansarvarnsgevar_Launcher] Found mesh child '{visualChild.name}'. Reassigning target to it and applying rotation.");
				// reassign target reference in the class
				if (name.Contains("Trigger")) { Trigger = visualChild; m_triggerBaseLocalEuler = visualChild.localEulerAngles; m_triggerBaseLocalPos = visualChild.localPosition; }
				else if (name.Contains("Safety")) { SafetyLever = visualChild; m_safetyBaseLocalEuler = visualChild.localEulerAngles; m_safetyBaseLocalPos = visualChild.localPosition; }

				// Apply correct rotation to the visual child
				// Re-apply current runtime state to the child
				if (name.Contains("Trigger"))
				{
					Vector3 e = m_triggerBaseLocalEuler;
					float tval = Mathf.Lerp(Trigger_ForwardValue, Trigger_RearwardValue, m_triggerFloat);
					SetAxisValue(ref e, TriggerAxis, tval);
					Trigger.localEulerAngles = e;
				}
				else
				{
					Vector3 e = m_safetyBaseLocalEuler;
					float sval = SafetyOn ? SafetyOnValue : SafetyOffValue;
					SetAxisValue(ref e, SafetyAxis, sval);
					SafetyLever.localEulerAngles = e;
				}
			}
		}
	}
}
