/*
 * Small replacement for H3VRUtils.BreakOpenFlareGun, a class of another mod library that no
 * registry serves. It holds the flare gun's settings that BreakOpenFlareGun_NoHammerSafe reads and
 * writes, registers its chamber with the firearm, and fires that chamber through the muzzle.
 */
using FistVR;
using UnityEngine;

namespace H3VRUtils
{
    public class BreakOpenFlareGun : FVRFireArm
    {
        public FVRFireArmChamber Chamber;
        public Transform Trigger;
        /// <summary>
        /// The trigger's X angle with no pull (x) and with a full pull (y).
        /// </summary>
        public Vector2 TriggerForwardBackRots;
        public Transform Hammer;
        public bool HasVisibleHammer = true;
        public bool CanCockHammer = true;
        public bool CocksOnOpen = true;
        public bool CanUnlatch = true;
        public bool DeletesCartridgeOnFire;

        public override void Awake()
        {
            base.Awake();
            if (Chamber != null) FChambers.Add(Chamber);
        }

        /// <summary>
        /// Fires the chambered round through the muzzle.
        /// </summary>
        public void Fire()
        {
            Fire(Chamber, GetMuzzle(), true, 1f);
        }
    }
}
