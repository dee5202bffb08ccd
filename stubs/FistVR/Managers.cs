/*
 * Stand-in for the game's managers and world (namespace FistVR): GM with the player, hands, scene
 * settings and options; SM, which records every sound played (event, kind and position) for the
 * host to read; AM with the round display data and drag curve the host fills; the manager
 * singletons; the player body; and the Sosig enemies, which add up the damage they take. It is
 * not the game.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FVRSoundEnvironment
    {
        None
    }

    public enum FVRPooledAudioType
    {
        EnvironmentalLowPass
    }

    public class AudioEvent
    {
    }

    public class QuickbeltOptions
    {
        public enum BoltActionMode
        {
            Slidebolting,
            Quickbolting
        }

        public BoltActionMode BoltActionModeSetting;
    }

    public class SimulationOptions
    {
        public enum GravityMode
        {
            Realistic,
            Playful,
            OnTheMoon,
            None
        }

        public GravityMode BallisticGravityMode;
    }

    public class GameOptions
    {
        public QuickbeltOptions QuickbeltOptions = new QuickbeltOptions();
        public SimulationOptions SimulationOptions = new SimulationOptions();
    }

    public class FVRSceneSettings
    {
        public delegate void ShotFired(FVRFireArm firearm);

        public event ShotFired ShotFiredEvent;

        public bool IsAmmoInfinite;

        internal void OnShotFired(FVRFireArm firearm)
        {
            if (ShotFiredEvent != null) ShotFiredEvent(firearm);
        }
    }

    public class FVRPlayerBody : MonoBehaviour
    {
        public Transform Head;
        public Camera EyeCam;
        public float Health = 100f;
        public bool IsInfiniteAmmo;
        public ParticleSystem PSystemDamage;
        public ParticleSystem PSystemDamageLight;

        internal float m_startingHealth;

        public bool IsDead { get; private set; }

        private void Awake()
        {
            m_startingHealth = Health;
        }

        public void KillPlayer(bool killedSelf)
        {
            IsDead = true;
        }

        public FVRSoundEnvironment GetCurrentSoundEnvironment()
        {
            return FVRSoundEnvironment.None;
        }
    }

    public static class GM
    {
        public static FVRMovementManager CurrentMovementManager;
        public static FVRPlayerBody CurrentPlayerBody;
        public static FVRSceneSettings CurrentSceneSettings = new FVRSceneSettings();
        public static GameOptions Options = new GameOptions();
    }

    public static class SM
    {
        public struct Sound
        {
            public AudioEvent Event;
            public string Kind;
            public Vector3 Position;
        }

        /// <summary>
        /// Every sound played, in order; the host reads and clears it.
        /// </summary>
        public static readonly List<Sound> Played = new List<Sound>();

        public static void PlayGenericSound(AudioEvent ev, Vector3 pos)
        {
            Record(ev, "Generic", pos);
        }

        public static void PlayCoreSound(FVRPooledAudioType type, AudioEvent ev, Vector3 pos)
        {
            Record(ev, type.ToString(), pos);
        }

        internal static void Record(AudioEvent ev, string kind, Vector3 pos)
        {
            Played.Add(new Sound { Event = ev, Kind = kind, Position = pos });
        }
    }

    public static class AM
    {
        private const float ReferenceBarrelLength = 0.5f;

        public static Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData> SRoundDisplayDataDic = new Dictionary<FireArmRoundType, FVRFireArmRoundDisplayData>();

        /// <summary>
        /// Drag coefficient by speed in units of Mach.
        /// </summary>
        public static AnimationCurve BDCC = new AnimationCurve();

        /// <summary>
        /// Muzzle speed grows with the square root of barrel length (the same push over a longer
        /// run), as a factor of the speed from a 0.5 m barrel.
        /// </summary>
        public static float GetChamberVelMult(FireArmRoundType type, float chamberToMuzzleDistance)
        {
            return Mathf.Sqrt(Mathf.Clamp(chamberToMuzzleDistance, 0.05f, 2f) / ReferenceBarrelLength);
        }
    }

    public class ManagerSingleton<T> : MonoBehaviour where T : ManagerSingleton<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }
    }

    public class FXM : ManagerSingleton<FXM>
    {
        public LayerMask LM_LaserHit;
    }

    public class SosigLink : MonoBehaviour
    {
        public Sosig S;
    }

    public class Sosig : MonoBehaviour
    {
        public enum SosigBodyState
        {
            InControl,
            Dead
        }

        public SosigBodyState BodyState;

        public float DamageTaken { get; private set; }

        /// <summary>
        /// Adds the piercing, cutting, blunt and thermal amounts to the damage taken.
        /// </summary>
        public void ProcessDamage(float damageP, float damageC, float damageB, float damageT, Vector3 point, SosigLink link)
        {
            DamageTaken += damageP + damageC + damageB + damageT;
        }
    }
}
