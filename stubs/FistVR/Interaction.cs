/*
 * Stand-in for the game's interaction layer (namespace FistVR): interactive and physical objects,
 * alternate grips, the VR hands and their input, and the game's per-frame work. It is not the
 * game; it exists so that the mod's scripts run here unchanged. Each frame, inside the engine's
 * step, every hand refreshes Pos and FilteredRight from its transform and calls UpdateInteraction
 * on the object it holds, then every active, enabled interactive object gets FVRUpdate; after the
 * frame the hands' ...Down flags are cleared. A held physical object is carried by its hand, and
 * taking one in hand empties the quickbelt slot that held it.
 */
using System;
using UnityEngine;

namespace FistVR
{
    internal static class FVRGameLoop
    {
        private static bool s_installed;

        internal static void Install()
        {
            if (s_installed) return;
            s_installed = true;
            Engine.BeforeUpdate += BeforeUpdate;
            Engine.FrameEnded += FrameEnded;
        }

        private static void BeforeUpdate()
        {
            FVRViveHand[] hands = UnityEngine.Object.FindObjectsOfType<FVRViveHand>();
            foreach (FVRViveHand hand in hands)
            {
                hand.Input.Pos = hand.transform.position;
                hand.Input.FilteredRight = hand.transform.right;
            }
            foreach (FVRViveHand hand in hands)
            {
                if (hand.CurrentInteractable != null) Run(() => hand.CurrentInteractable.UpdateInteraction(hand));
            }
            foreach (FVRInteractiveObject obj in UnityEngine.Object.FindObjectsOfType<FVRInteractiveObject>())
            {
                if (obj != null && obj.enabled && obj.gameObject.activeInHierarchy) Run(obj.FVRUpdate);
            }
        }

        private static void FrameEnded()
        {
            foreach (FVRViveHand hand in UnityEngine.Object.FindObjectsOfType<FVRViveHand>())
            {
                hand.Input.BYButtonDown = false;
                hand.Input.AXButtonDown = false;
                hand.Input.TouchpadDown = false;
            }
        }

        private static void Run(Action work)
        {
            try
            {
                work();
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
        }
    }

    public class FVRInteractiveObject : MonoBehaviour
    {
        static FVRInteractiveObject()
        {
            FVRGameLoop.Install();
        }

        internal bool m_isHeld;
        internal FVRViveHand m_hand;
        internal bool m_hasTriggeredUpSinceBegin;
        internal float triggerCooldown;
        internal Transform m_grabPointTransform;
        internal Vector3 m_handPos;
        internal Quaternion m_handRot;
        internal float m_pos_interp_tick;
        internal float m_rot_interp_tick;

        public bool IsSimpleInteract;
        public Transform PoseOverride;

        public bool IsHeld
        {
            get { return m_isHeld; }
            set { m_isHeld = value; }
        }

        public Transform Transform
        {
            get { return transform; }
        }

        public virtual void Awake()
        {
        }

        public virtual void Start()
        {
        }

        public virtual void FVRUpdate()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual bool IsInteractable()
        {
            return true;
        }

        public virtual void SimpleInteraction(FVRViveHand hand)
        {
        }

        public virtual void BeginInteraction(FVRViveHand hand)
        {
            m_isHeld = true;
            m_hand = hand;
            m_hasTriggeredUpSinceBegin = false;
        }

        /// <summary>
        /// Keeps the held state and hand current, notes the first trigger release since the grab
        /// and counts the trigger cooldown down.
        /// </summary>
        public virtual void UpdateInteraction(FVRViveHand hand)
        {
            m_isHeld = true;
            m_hand = hand;
            if (!m_hasTriggeredUpSinceBegin && hand.Input.TriggerFloat < 0.15f)
            {
                m_hasTriggeredUpSinceBegin = true;
            }
            if (triggerCooldown > 0f)
            {
                triggerCooldown -= Time.deltaTime;
            }
        }

        public virtual void EndInteraction(FVRViveHand hand)
        {
            m_isHeld = false;
            m_hand = null;
        }

        /// <summary>
        /// Ends the interaction with the hand that holds it, and that hand lets go of it.
        /// </summary>
        public void ForceBreakInteraction()
        {
            FVRViveHand hand = m_hand;
            if (hand != null && hand.CurrentInteractable == this)
            {
                hand.EndInteractionIfHeld(this);
            }
            else
            {
                EndInteraction(hand);
            }
        }

        /// <summary>
        /// The hands' grab sounds are not modelled here.
        /// </summary>
        public void PlayGrabSound(bool isHard, FVRViveHand hand)
        {
        }
    }

    public class FVRPhysicalObject : FVRInteractiveObject
    {
        public enum Axis
        {
            X,
            Y,
            Z
        }

        public enum InterpStyle
        {
            Translate,
            Rotation
        }

        /// <summary>
        /// Set by the game while this object is held as another object's grip.
        /// </summary>
        public bool IsAltHeld;
        public FVRAlternateGrip AltGrip;
        public FVRObject ObjectWrapper;
        public Rigidbody RootRigidbody;

        private FVRViveHand m_carrier;
        private Vector3 m_carrierPos;
        private Quaternion m_carrierRot;

        public override void Awake()
        {
            base.Awake();
            RootRigidbody = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Taken in hand, it leaves any quickbelt slot that holds it.
        /// </summary>
        public override void BeginInteraction(FVRViveHand hand)
        {
            base.BeginInteraction(hand);
            foreach (FVRQuickBeltSlot slot in FindObjectsOfType<FVRQuickBeltSlot>())
            {
                if (slot.CurObject == this) slot.CurObject = null;
            }
            m_carrier = hand;
            m_carrierPos = hand.transform.position;
            m_carrierRot = hand.transform.rotation;
        }

        /// <summary>
        /// Carried: it moves and turns with the hand by as much as the hand has since the last
        /// frame.
        /// </summary>
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            Transform h = hand.transform;
            if (m_carrier == hand && (h.position != m_carrierPos || Quaternion.Angle(h.rotation, m_carrierRot) > 0f))
            {
                Quaternion turn = h.rotation * Quaternion.Inverse(m_carrierRot);
                transform.SetPositionAndRotation(h.position + turn * (transform.position - m_carrierPos), turn * transform.rotation);
            }
            m_carrier = hand;
            m_carrierPos = h.position;
            m_carrierRot = h.rotation;
        }

        /// <summary>
        /// Rotation writes that axis of the local Euler angles, Translate that axis of the local
        /// position.
        /// </summary>
        public void SetAnimatedComponent(Transform t, float val, InterpStyle interp, Axis axis)
        {
            Vector3 v = interp == InterpStyle.Rotation ? t.localEulerAngles : t.localPosition;
            if (axis == Axis.X) v.x = val;
            else if (axis == Axis.Y) v.y = val;
            else v.z = val;
            if (interp == InterpStyle.Rotation) t.localEulerAngles = v;
            else t.localPosition = v;
        }
    }

    public class FVRAlternateGrip : FVRInteractiveObject
    {
        public FVRPhysicalObject PrimaryObject;
        public bool FunctionalityEnabled = true;

        internal bool m_wasGrabbedFromAttachableForegrip;
        internal FVRAlternateGrip m_lastGrabbedInGrip;
    }

    public class FVRObject
    {
        public string DisplayName;
    }

    public class FVRHapticBuzzProfile
    {
    }

    public class FVRHapticBuzzer
    {
        public FVRHapticBuzzProfile Buzz_BeginInteraction = new FVRHapticBuzzProfile();
        public FVRHapticBuzzProfile Buzz_OnHoverInteractive = new FVRHapticBuzzProfile();
    }

    /// <summary>
    /// A hand's controller state, written by the host. The ...Down flags last one frame.
    /// </summary>
    public class HandInput
    {
        public float TriggerFloat;
        public bool TriggerPressed;
        public bool AXButtonDown;
        public bool AXButtonPressed;
        public bool BYButtonDown;
        public bool TouchpadDown;
        public bool TouchpadPressed;
        public Vector2 TouchpadAxes;
        public Vector3 Pos;
        public Vector3 FilteredRight;

        /// <summary>
        /// A touchpad press beyond 0.2 from the centre within 45 degrees of straight right.
        /// </summary>
        public bool TouchpadEastDown
        {
            get { return TouchpadDown && TouchpadAxes.magnitude > 0.2f && Vector2.Angle(TouchpadAxes, Vector2.right) <= 45f; }
        }
    }

    public class FVRViveHand : MonoBehaviour
    {
        static FVRViveHand()
        {
            FVRGameLoop.Install();
        }

        public HandInput Input = new HandInput();
        public bool IsInStreamlinedMode;
        public FVRViveHand OtherHand;
        public Transform PalmTransform;
        public FVRHapticBuzzer Buzzer = new FVRHapticBuzzer();

        public FVRInteractiveObject CurrentInteractable { get; private set; }

        /// <summary>
        /// Haptics do nothing here.
        /// </summary>
        public void Buzz(FVRHapticBuzzProfile profile)
        {
        }

        /// <summary>
        /// The hands' grab sounds are not modelled here.
        /// </summary>
        public void HandMadeGrabReleaseSound()
        {
        }

        /// <summary>
        /// The hand now holds obj; the caller begins its interaction.
        /// </summary>
        public void ForceSetInteractable(FVRInteractiveObject obj)
        {
            CurrentInteractable = obj;
        }

        public void EndInteractionIfHeld(FVRInteractiveObject obj)
        {
            if (obj == null || CurrentInteractable != obj) return;
            CurrentInteractable = null;
            obj.EndInteraction(this);
        }
    }

    public class FVRMovementManager
    {
        public FVRViveHand[] Hands;
    }

    public class FVRQuickBeltSlot : MonoBehaviour
    {
        public FVRPhysicalObject CurObject;
    }
}
