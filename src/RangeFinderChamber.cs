/*
 * Works as a laser rangefinder that sets how far the chambered round's projectile can travel.
 * While the grip is held with the trigger at least half pulled, each physics step casts a ray from
 * the aperture, shows the distance and stores it in range. Releasing the trigger writes range to
 * the chambered round's projectile prefab as MaxRange and plays a second beep.
 */
using FistVR;
using UnityEngine;
using UnityEngine.UI;

public class RangeFinderChamber : MonoBehaviour
{
    public Text rangedisplay;
    public LayerMask lm;
    public FVRInteractiveObject grip;
    public FVRFireArmChamber chamber;
    public float range;
    public AudioEvent bip;
    public AudioEvent bip2;
    public Transform aperture;

    /// <summary>
    /// Tracks the trigger edge so each beep plays once per pull and once per release.
    /// </summary>
    public bool ranging = false;
    void Start()
    {
        // The default range is 1000, which the display shows as 999.
        range = 1000f;
        rangedisplay.text = "999";
    }
    void FixedUpdate()
    {
        if (grip.IsHeld)
        {
            if (grip.m_hand.Input.TriggerFloat >= 0.5f)
            {
                if (ranging == false)
                {
                    SM.PlayCoreSound(FVRPooledAudioType.EnvironmentalLowPass, bip, this.transform.position);
                    ranging = true;
                }
                RaycastHit hit;
                Ray ray = new Ray();
                ray.origin = aperture.position;
                ray.direction = aperture.forward;
                // The masked ray reaches 1500 and hits at 1000 or more are clamped to 1000, as is a
                // miss. For example, a hit at 250.7 shows "250" and stores 251.7.
                if (Physics.Raycast(ray, out hit, 1500f, lm))
                {
                    if (hit.distance >= 1000f)
                    {
                        rangedisplay.text = "999";
                        range = 1000f;
                    }
                    else if (hit.distance < 1000f)
                    {
                        rangedisplay.text = ((int)hit.distance).ToString();
                        range = hit.distance + 1f;
                    }
                }
                else
                {
                    rangedisplay.text = "999";
                    range = 1000f;
                }
            }
            else if (grip.m_hand.Input.TriggerFloat < 0.5f)
            {
                if (ranging == true)
                {
                    ranging = false;
                    // MaxRange is written only when the chamber holds an unspent round; the
                    // release beep plays either way.
                    if (chamber.IsFull && !chamber.IsSpent)
                    {
                        chamber.m_round.BallisticProjectilePrefab.GetComponent<BallisticProjectile>().MaxRange = range;
                    }
                    SM.PlayCoreSound(FVRPooledAudioType.EnvironmentalLowPass, bip2, this.transform.position);
                }
            }
        }
    }
}
