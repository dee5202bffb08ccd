/*
 * Stand-in for the game's firearms (namespace FistVR): firearms, chambers, rounds and projectile
 * data, the closed-bolt, bolt-action, attachable and break-action weapons, attachments and mounts,
 * the laser light, bipod, magazine and picture-in-picture scope. It is not the game. A chamber
 * fires only a live round; a fired firearm raises the scene's ShotFiredEvent; the weapons fire
 * their chamber by their selector mode (never on Safe, once per pull on Single, every frame the
 * trigger is down on FullAuto). A held bolt follows the hand between its forward and rear points.
 * Recoil, smoke, projectiles and rendering are not simulated.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FireArmRoundType
    {
        a556_45_Nato,
        a762_51_Nato,
        a40_46_Grenade,
        a26mm_Flare
    }

    public enum FireArmRoundClass
    {
        FMJ,
        AP,
        HE,
        Flare
    }

    public enum FVRFireArmMechanicalAccuracyClass
    {
        Standard
    }

    public enum FirearmAudioEventType
    {
        TriggerReset,
        FireSelector
    }

    public class FVRFireArmRecoilProfile
    {
    }

    public class FVRFireArm : FVRPhysicalObject
    {
        private const float FireThreshold = 0.8f;
        private const float ResetThreshold = 0.4f;

        public List<FVRFireArmChamber> FChambers = new List<FVRFireArmChamber>();
        public Transform MuzzlePos;
        public FVRFireArmBipod Bipod;
        public FireArmRoundType RoundType;
        public FVRFireArmMechanicalAccuracyClass AccuracyClass;

        private bool m_hasTriggerReset = true;

        public List<FVRFireArmChamber> GetChambers()
        {
            return FChambers;
        }

        public Transform GetMuzzle()
        {
            return MuzzlePos;
        }

        /// <summary>
        /// Fires the round through the muzzle; here that raises the scene's ShotFiredEvent.
        /// </summary>
        public void Fire(FVRFireArmChamber chamber, Transform muzzle, bool doBuzz, float velMult, float rangeOverride = -1f)
        {
            GM.CurrentSceneSettings.OnShotFired(this);
        }

        /// <summary>
        /// Fires chamber from the trigger: it re-arms at or below 0.4 and, at or above 0.8, fires
        /// every frame on full auto, or once until re-armed on single.
        /// </summary>
        protected void FireFromTrigger(FVRFireArmChamber chamber, float triggerFloat, bool single, bool fullAuto)
        {
            if (triggerFloat <= ResetThreshold) m_hasTriggerReset = true;
            if (triggerFloat < FireThreshold || !(fullAuto || (single && m_hasTriggerReset))) return;
            m_hasTriggerReset = false;
            if (chamber != null && chamber.Fire()) Fire(chamber, GetMuzzle(), true, 1f);
        }

        public void PlayAudioAsHandling(AudioEvent ev, Vector3 pos)
        {
            SM.PlayGenericSound(ev, pos);
        }

        public void PlayAudioEvent(FirearmAudioEventType eType, float pitchmod)
        {
            SM.Record(null, eType.ToString(), transform.position);
        }

        public void PlayAudioGunShot(FVRFireArmRound round, FVRSoundEnvironment env, float pitchmod)
        {
            SM.Record(null, "GunShot", transform.position);
        }

        public void FireMuzzleSmoke()
        {
        }

        /// <summary>
        /// Held with its alternate grip held as well.
        /// </summary>
        public bool IsTwoHandStabilized()
        {
            return IsHeld && AltGrip != null && AltGrip.IsHeld;
        }

        /// <summary>
        /// The player's shoulder is not modelled, so nothing is braced against it.
        /// </summary>
        public bool IsShoulderStabilized()
        {
            return false;
        }

        public void Recoil(bool twoHandStabilized, bool foregripStabilized, bool shoulderStabilized, FVRFireArmRecoilProfile overrideprofile, float verticalMult)
        {
        }

        /// <summary>
        /// No barrel or muzzle device drop is modelled here.
        /// </summary>
        public float GetCombinedFixedDrop(FVRFireArmMechanicalAccuracyClass accuracyClass)
        {
            return 0f;
        }
    }

    public class FVRFireArmChamber : MonoBehaviour
    {
        public FVRFireArm Firearm;
        public FireArmRoundType RoundType;
        public float ChamberVelocityMultiplier = 1f;
        public bool IsAccessible;
        public bool IsSpent;

        /// <summary>
        /// The chamber's own copy of the seated round, kept inactive under the chamber.
        /// </summary>
        internal FVRFireArmRound m_round;

        public bool IsFull
        {
            get { return m_round != null; }
        }

        public FVRFireArmRound GetRound()
        {
            return m_round;
        }

        /// <summary>
        /// True, and the round spent, only when a live round is chambered.
        /// </summary>
        public bool Fire()
        {
            if (!IsFull || IsSpent) return false;
            IsSpent = true;
            return true;
        }

        /// <summary>
        /// Seats a copy of round (or empties the chamber with null), so the loose round can be
        /// destroyed afterwards and the chamber stays full.
        /// </summary>
        public void SetRound(FVRFireArmRound round, bool animate = false)
        {
            if (m_round != null) Destroy(m_round.gameObject);
            m_round = null;
            IsSpent = false;
            if (round == null) return;
            GameObject copy = Instantiate(round.gameObject, transform.position, transform.rotation);
            copy.SetActive(false);
            copy.transform.SetParent(transform, true);
            m_round = copy.GetComponent<FVRFireArmRound>();
            IsSpent = round.IsSpent;
        }

        /// <summary>
        /// The round would slide in from pos; here it is seated at once.
        /// </summary>
        public void SetRound(FVRFireArmRound round, Vector3 pos, Quaternion rot)
        {
            SetRound(round, false);
        }

        /// <summary>
        /// Puts the round into the scene as a loose round at pos (in the chamber's space when
        /// isLocal) and empties the chamber; null when it was empty.
        /// </summary>
        public FVRFireArmRound EjectRound(Vector3 pos, Vector3 vel, Vector3 angVel, bool isLocal)
        {
            FVRFireArmRound round = m_round;
            if (round == null) return null;
            m_round = null;
            round.IsSpent = IsSpent;
            IsSpent = false;
            round.transform.SetParent(null, true);
            round.transform.position = isLocal ? transform.TransformPoint(pos) : pos;
            round.gameObject.SetActive(true);
            return round;
        }

        /// <summary>
        /// The chambered round's display mesh is not drawn here.
        /// </summary>
        public void UpdateProxyDisplay()
        {
        }
    }

    public class FVRFireArmRound : FVRPhysicalObject
    {
        public FireArmRoundType RoundType;
        public FireArmRoundClass RoundClass;
        public bool IsCaseless;
        public bool IsSpent;
        public GameObject BallisticProjectilePrefab;
    }

    public class BallisticProjectile : MonoBehaviour
    {
        public float MaxRange = 500f;
        public float MuzzleVelocityBase = 900f;
        public float FlightVelocityMultiplier = 1f;
        public float Mass = 0.004f;
        public Vector3 Dimensions = new Vector3(0.0057f, 0.0057f, 0.02f);
        public float AirDragMultiplier = 1f;
        public float GravityMultiplier = 1f;
    }

    public class FVRFireArmRoundDisplayData
    {
        public class DisplayDataClass
        {
            public FireArmRoundClass Class;
            public string Name;
        }

        public string DisplayName;
        public DisplayDataClass[] Classes = new DisplayDataClass[0];
        public float ZeroingVel;
        public float ZeroingMass;
        public float ZeroingXDim;
        public AnimationCurve BulletDropCurve;

        public DisplayDataClass GetDisplayClass(FireArmRoundClass c)
        {
            return Array.Find(Classes, d => d.Class == c);
        }
    }

    public class FVRFireArmMagazine : FVRPhysicalObject
    {
    }

    public class FVRFireArmBipod : MonoBehaviour
    {
        public bool IsBipodActive;

        public void Deactivate()
        {
            IsBipodActive = false;
        }
    }

    public class FVRFireArmAttachmentMount : MonoBehaviour
    {
        public FVRPhysicalObject Parent;
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;

        /// <summary>
        /// The object at the bottom of the chain of mounts, or this attachment when unmounted.
        /// </summary>
        public FVRPhysicalObject GetRootObject()
        {
            FVRPhysicalObject root = this;
            while (root is FVRFireArmAttachment a && a.curMount != null && a.curMount.Parent != null)
            {
                root = a.curMount.Parent;
            }
            return root;
        }
    }

    /// <summary>
    /// One laser/light setting; its colours and powers are not modelled here.
    /// </summary>
    public class LaserLightSetting
    {
    }

    /// <summary>
    /// The laser's in-game settings panel; nothing is drawn here.
    /// </summary>
    public class LaserLightUI
    {
        public void RedrawUI()
        {
        }
    }

    public class LaserLightAttachment : FVRInteractiveObject
    {
        public FVRFireArmAttachment Attachment;
        public List<LaserLightSetting> Settings = new List<LaserLightSetting>();
        public int SettingsIndex;
        public LaserLightUI UI;

        /// <summary>
        /// Would apply the current setting to the beam and light, which are not drawn here.
        /// </summary>
        public void UpdateParams()
        {
        }
    }

    /// <summary>
    /// A bolt's travel between its forward and rear points.
    /// </summary>
    internal static class BoltTravel
    {
        /// <summary>
        /// Moves the bolt to the point of its travel nearest the hand; true when that is the
        /// forward stop.
        /// </summary>
        internal static bool FollowHand(Transform bolt, Transform forward, Transform rear, Vector3 hand)
        {
            Vector3 travel = rear.position - forward.position;
            float t = Mathf.Clamp01(Vector3.Dot(hand - forward.position, travel) / travel.sqrMagnitude);
            bolt.position = forward.position + travel * t;
            return t < 0.01f;
        }
    }

    public class ClosedBolt : FVRInteractiveObject
    {
        public enum BoltPos
        {
            Forward,
            Rear
        }

        public BoltPos CurPos;
        public Transform Point_Bolt_Forward;
        public Transform Point_Bolt_Rear;

        /// <summary>
        /// Held, the bolt follows the hand along its travel and is Forward only at the front stop.
        /// </summary>
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (Point_Bolt_Forward == null || Point_Bolt_Rear == null) return;
            CurPos = BoltTravel.FollowHand(transform, Point_Bolt_Forward, Point_Bolt_Rear, hand.Input.Pos) ? BoltPos.Forward : BoltPos.Rear;
        }
    }

    public class ClosedBoltWeapon : FVRFireArm
    {
        public enum FireSelectorModeType
        {
            Safe,
            Single,
            FullAuto
        }

        [Serializable]
        public class FireSelectorMode
        {
            public float SelectorPosition;
            public FireSelectorModeType ModeType;
        }

        public ClosedBolt Bolt;
        public FVRFireArmChamber Chamber;
        public FVRFireArmMagazine Magazine;
        public FireSelectorMode[] FireSelector_Modes = new FireSelectorMode[0];
        public bool HasFireSelectorButton = true;
        public Transform FireSelectorSwitch;
        public Transform FireSelectorSwitch2;
        public bool HasMagReleaseButton = true;
        public bool IsMagReleaseButtonHeld;
        public bool HasTrigger = true;
        public Transform Trigger;
        public float Trigger_ForwardValue;
        public float Trigger_RearwardValue;
        public InterpStyle TriggerInterpStyle = InterpStyle.Rotation;
        public Axis TriggerAxis = Axis.X;

        private int m_fireSelectorMode;

        public override void Awake()
        {
            base.Awake();
            if (Chamber != null) FChambers.Add(Chamber);
        }

        /// <summary>
        /// Drops the magazine out of the weapon.
        /// </summary>
        public void ReleaseMag()
        {
            if (Magazine == null) return;
            Magazine.transform.SetParent(null, true);
            Magazine = null;
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            float trigger = hand.Input.TriggerFloat;
            if (HasTrigger && Trigger != null)
            {
                SetAnimatedComponent(Trigger, Mathf.Lerp(Trigger_ForwardValue, Trigger_RearwardValue, trigger), TriggerInterpStyle, TriggerAxis);
            }
            if (m_fireSelectorMode >= FireSelector_Modes.Length) return;
            FireSelectorModeType mode = FireSelector_Modes[m_fireSelectorMode].ModeType;
            FireFromTrigger(Chamber, trigger, mode == FireSelectorModeType.Single, mode == FireSelectorModeType.FullAuto);
        }
    }

    public class BoltActionRifle_Handle : FVRInteractiveObject
    {
        public enum BoltActionHandleState
        {
            Forward,
            Mid,
            Rear
        }

        public enum BoltActionHandleRot
        {
            Up,
            Mid,
            Down
        }

        public BoltActionHandleRot HandleRot = BoltActionHandleRot.Down;
    }

    public class BoltActionRifle : FVRFireArm
    {
        public enum FireSelectorModeType
        {
            Safe,
            Single,
            FullAuto
        }

        [Serializable]
        public class FireSelectorMode
        {
            public float SelectorPosition;
            public FireSelectorModeType ModeType;
        }

        public FVRFireArmChamber Chamber;
        public BoltActionRifle_Handle BoltHandle;
        public BoltActionRifle_Handle.BoltActionHandleState CurBoltHandleState;
        public bool HasFireSelectorButton = true;
        public bool RequiresHammerUncockedToToggleFireSelector;
        public bool IsHammerCocked;
        public FireSelectorMode[] FireSelector_Modes = new FireSelectorMode[0];
        public Transform FireSelector_Display;
        public InterpStyle FireSelector_InterpStyle = InterpStyle.Rotation;
        public Axis FireSelector_Axis = Axis.X;
        public bool UsesSecondFireSelectorChange;
        public FireSelectorMode[] FireSelector_Modes_Secondary;
        public Transform FireSelector_Display_Secondary;
        public InterpStyle FireSelector_InterpStyle_Secondary = InterpStyle.Rotation;
        public Axis FireSelector_Axis_Secondary = Axis.X;

        private int m_fireSelectorMode;

        public override void Awake()
        {
            base.Awake();
            if (Chamber != null) FChambers.Add(Chamber);
        }

        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (m_fireSelectorMode >= FireSelector_Modes.Length) return;
            FireSelectorModeType mode = FireSelector_Modes[m_fireSelectorMode].ModeType;
            FireFromTrigger(Chamber, hand.Input.TriggerFloat, mode == FireSelectorModeType.Single, mode == FireSelectorModeType.FullAuto);
        }
    }

    public class AttachableClosedBolt : FVRInteractiveObject
    {
        public enum BoltPos
        {
            Forward,
            Rear
        }

        public BoltPos CurPos;
        public AttachableClosedBoltWeapon Weapon;
        public Transform Point_Bolt_Forward;
        public Transform Point_Bolt_Rear;

        /// <summary>
        /// Held, the bolt follows the hand along its travel and is Forward only at the front stop.
        /// </summary>
        public override void UpdateInteraction(FVRViveHand hand)
        {
            base.UpdateInteraction(hand);
            if (Point_Bolt_Forward == null || Point_Bolt_Rear == null) return;
            CurPos = BoltTravel.FollowHand(transform, Point_Bolt_Forward, Point_Bolt_Rear, hand.Input.Pos) ? BoltPos.Forward : BoltPos.Rear;
        }
    }

    public class AttachableClosedBoltWeapon : FVRFireArm
    {
        public enum FireSelectorModeType
        {
            Safe,
            Single,
            FullAuto
        }

        [Serializable]
        public class FireSelectorMode
        {
            public float SelectorPosition;
            public FireSelectorModeType ModeType;
        }

        public FVRFireArmAttachment Attachment;
        public FVRFireArmChamber Chamber;
        public bool HasFireSelectorButton = true;
        public FireSelectorMode[] FireSelector_Modes = new FireSelectorMode[0];
        public Transform FireSelectorSwitch;
        public InterpStyle FireSelector_InterpStyle = InterpStyle.Rotation;
        public Axis FireSelector_Axis = Axis.X;
        public FireSelectorMode[] FireSelector_Modes2;
        public Transform FireSelectorSwitch2;
        public InterpStyle FireSelector_InterpStyle2 = InterpStyle.Rotation;
        public Axis FireSelector_Axis2 = Axis.X;

        private int m_fireSelectorMode;

        public override void Awake()
        {
            base.Awake();
            if (Chamber != null) FChambers.Add(Chamber);
        }

        /// <summary>
        /// Takes the input of the hand holding the weapon it is attached to.
        /// </summary>
        public void ProcessInput(FVRViveHand hand, bool fromInterface, FVRInteractiveObject o)
        {
            if (m_fireSelectorMode >= FireSelector_Modes.Length) return;
            FireSelectorModeType mode = FireSelector_Modes[m_fireSelectorMode].ModeType;
            FireFromTrigger(Chamber, hand.Input.TriggerFloat, mode == FireSelectorModeType.Single, mode == FireSelectorModeType.FullAuto);
        }
    }

    public class BreakActionWeapon : FVRFireArm
    {
        internal bool m_isLatched = true;
    }

    public class CarlGustafShellInsertEject : FVRInteractiveObject
    {
        public enum ChamberSlideState
        {
            In,
            Middle,
            Out
        }
    }

    public class PIPScope : MonoBehaviour
    {
        public bool enableNightvision;
        public bool enableThermal;
    }

    /// <summary>
    /// Would push the scope's flags to its render pass; nothing is rendered here.
    /// </summary>
    public class PIPScopeController : MonoBehaviour
    {
        public void UpdateScopeParams()
        {
        }
    }
}
