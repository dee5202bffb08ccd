/*
 * Damages the player and enemy Sosigs inside a spherical radius on a fixed tick, and can scatter
 * copies of itself across the ground around its spawn point. Every enabled zone adds itself to the
 * static ActiveZones list, which other components read through GetIntensityAtPoint to learn the
 * exposure at a point. Update gathers frame time and hands the whole elapsed interval to
 * ApplyRadiationTick, so damage per second holds at any frame rate. The player's damage particle
 * systems are muted while the player is inside and re-enabled on leaving or when the zone is
 * disabled. A zone that spawned copies destroys them when it is disabled.
 */
using UnityEngine;
using FistVR;
using System.Collections.Generic;

public class RadiationZone : MonoBehaviour
{
    [Header("Hazard Settings")]
    [Tooltip("Radius of each radiation bubble in meters.")]
    public float Radius = 10f;
    
    [Tooltip("Maximum damage dealt per second at the highest intensity.")]
    public float MaxDamagePerSecond = 30f;
    
    [Tooltip("If true, damage scales with distance. If false, deals flat damage everywhere inside the radius.")]
    public bool UseDistanceFalloff = true;
    
    [Tooltip("How often damage ticks in seconds.")]
    public float TickRate = 0.25f;
    
    [Tooltip("If true, completely suppresses the base game's white/red particle hit flash.")]
    public bool SuppressBaseGameHitFlash = true;

    [Tooltip("If true, pulses VR controller haptics while taking radiation damage.")]
    public bool EnableHapticFeedback = true;
    
    [Tooltip("If true, radiation can kill the player. If false, stops at the minimum threshold.")]
    public bool CanKillPlayer = true;
    
    [Range(0f, 0.9f)]
    [Tooltip("Lowest health percentage radiation can reduce the player to if CanKillPlayer is false (0.1 = 10% health).")]
    public float MinHealthThresholdPercent = 0.1f;
    
    [Tooltip("Physics layer mask used to detect enemy Sosigs.")]
    public LayerMask SosigLayerMask;

    [Header("Map Spreading Settings")]
    [Tooltip("If true, automatically scatters additional radiation bubbles across the map on spawn.")]
    public bool AutoSpreadOnStart = false;
    
    [Tooltip("Number of additional radiation zones to scatter around the map.")]
    public int NumberOfZonesToSpread = 6;
    
    [Tooltip("Maximum distance in meters from this object where zones can be scattered.")]
    public float SpreadRadius = 60f;
    
    [Tooltip("Layer mask for detecting the floor when placing scattered zones.")]
    public LayerMask GroundLayerMask = ~0;

    [Header("Debug")]
    [Tooltip("Prints radiation tick and damage values to the Unity console.")]
    public bool EnableDebugLogging = false;

    // Shared registry of all active radiation zones in the scene
    public static readonly List<RadiationZone> ActiveZones = new List<RadiationZone>();

    /// <summary>
    /// Seconds gathered since the last tick; the whole amount is passed as the tick's deltaTime and
    /// then reset, so no elapsed time goes undamaged.
    /// </summary>
    private float m_tickTimer;
    /// <summary>
    /// Lets the flash be restored only on the tick the player leaves, not on every tick spent
    /// outside.
    /// </summary>
    private bool m_wasPlayerInside = false;
    /// <summary>
    /// Set by the spawning zone on its copies, so they neither scatter again nor destroy copies
    /// when disabled.
    /// </summary>
    private bool m_isClone = false;
    /// <summary>
    /// Preallocated for OverlapSphereNonAlloc; only the first 16 colliders found in a tick are
    /// examined.
    /// </summary>
    private Collider[] m_hitBuffer = new Collider[16];
    /// <summary>
    /// Copies this zone created, kept so OnDisable can destroy them.
    /// </summary>
    private List<GameObject> m_spawnedClones = new List<GameObject>();

    void OnEnable()
    {
        // Guards against a duplicate entry when the component is enabled again.
        if (!ActiveZones.Contains(this))
        {
            ActiveZones.Add(this);
        }
    }

    void Start()
    {
        // Copies get AutoSpreadOnStart cleared and m_isClone set right after Instantiate, before
        // their own Start runs, so scattering happens once and does not repeat through the copies.
        if (AutoSpreadOnStart && !m_isClone)
        {
            SpreadZonesAcrossMap();
        }
    }

    void OnDisable()
    {
        ActiveZones.Remove(this);
        // Always re-enables the player's damage particles, since a zone disabled while the player
        // is inside would otherwise leave them muted.
        RestoreBaseGameHitFlash();

        if (!m_isClone)
        {
            for (int i = 0; i < m_spawnedClones.Count; i++)
            {
                if (m_spawnedClones[i] != null)
                {
                    Destroy(m_spawnedClones[i]);
                }
            }
            m_spawnedClones.Clear();
        }
    }

    private void SpreadZonesAcrossMap()
    {
        Vector3 origin = transform.position;
        RaycastHit hit;

        for (int i = 0; i < NumberOfZonesToSpread; i++)
        {
            // Pick a random point within a circle on the horizontal plane
            Vector2 randomCircle = Random.insideUnitCircle * SpreadRadius;
            // The ray starts 15 m above the origin height and reaches 50 m down, so floor is found
            // only between 15 m above and 35 m below the origin; a miss spawns nothing, so fewer
            // than NumberOfZonesToSpread copies can appear.
            Vector3 rayStart = origin + new Vector3(randomCircle.x, 15f, randomCircle.y);

            // Cast ray downwards to find floor surface
            if (Physics.Raycast(rayStart, Vector3.down, out hit, 50f, GroundLayerMask, QueryTriggerInteraction.Ignore))
            {
                Vector3 spawnPos = hit.point + Vector3.up * 0.1f; // Offset slightly above floor

                // Copies the whole GameObject, this component and its inspector settings included,
                // to the floor point.
                GameObject clone = Instantiate(this.gameObject, spawnPos, Quaternion.identity);
                clone.name = "RadiationZone_Scattered_" + (i + 1);

                RadiationZone cloneZone = clone.GetComponent<RadiationZone>();
                if (cloneZone != null)
                {
                    cloneZone.m_isClone = true;
                    cloneZone.AutoSpreadOnStart = false;
                }

                m_spawnedClones.Add(clone);

                if (EnableDebugLogging)
                {
                    Debug.Log("[RadiationZone] Spawned scattered zone at: " + spawnPos);
                }
            }
        }
    }

    void Update()
    {
        m_tickTimer += Time.deltaTime;

        if (m_tickTimer >= TickRate)
        {
            // Passing the gathered time rather than TickRate keeps damage per second exact: at 90
            // fps with TickRate 0.25 a tick fires after 23 frames, about 0.256 s, and deals
            // MaxDamagePerSecond times intensity times 0.256.
            ApplyRadiationTick(m_tickTimer);
            m_tickTimer = 0f;
        }
    }

    private void ApplyRadiationTick(float deltaTime)
    {
        Vector3 zonePos = transform.position;

        // 1. Check Player Distance
        if (GM.CurrentPlayerBody != null && GM.CurrentPlayerBody.Head != null)
        {
            // Measured to the head, the same point RadiationOverlay uses for its tint.
            float playerDist = Vector3.Distance(zonePos, GM.CurrentPlayerBody.Head.position);
            
            if (playerDist <= Radius)
            {
                m_wasPlayerInside = true;

                if (SuppressBaseGameHitFlash)
                {
                    MuteBaseGameHitFlash();
                }

                float intensity = 1f;
                if (UseDistanceFalloff)
                {
                    // Linear falloff from 1 at the centre to 0 at the edge: with Radius 10 and the
                    // head 5 m away intensity is 0.5, so the default 30 per second gives 3.75 per
                    // 0.25 s tick.
                    intensity = Mathf.Clamp01(1f - (playerDist / Radius));
                }

                float baseDamage = MaxDamagePerSecond * intensity * deltaTime;
                float finalPlayerDamage = baseDamage;

                // Apply non-lethal cap
                if (!CanKillPlayer)
                {
                    // Example with starting health 100 and threshold 0.1: minHealth is 10; at
                    // health 12 a 3.75 tick would leave 8.25, so only 2 is taken and health lands
                    // on 10, after which later ticks take nothing.
                    float minHealth = GM.CurrentPlayerBody.m_startingHealth * MinHealthThresholdPercent;
                    float currentHealth = GM.CurrentPlayerBody.Health;

                    if (currentHealth <= minHealth)
                    {
                        finalPlayerDamage = 0f; // Already at or below minimum threshold
                    }
                    else if (currentHealth - baseDamage < minHealth)
                    {
                        // Clamp damage so it drops player exactly to minimum threshold
                        finalPlayerDamage = currentHealth - minHealth;
                    }
                }

                if (finalPlayerDamage > 0f)
                {
                    // Health is written directly; death is triggered explicitly just below once it
                    // reaches zero and killing is allowed.
                    GM.CurrentPlayerBody.Health -= finalPlayerDamage;

                    if (GM.CurrentPlayerBody.Health <= 0f && CanKillPlayer)
                    {
                        GM.CurrentPlayerBody.KillPlayer(false);
                    }

                    // Haptic feedback
                    if (EnableHapticFeedback && GM.CurrentMovementManager != null)
                    {
                        // Buzzes every tracked hand once per damaging tick, not once per frame.
                        for (int h = 0; h < GM.CurrentMovementManager.Hands.Length; h++)
                        {
                            FVRViveHand hand = GM.CurrentMovementManager.Hands[h];
                            if (hand != null && hand.Buzzer != null)
                            {
                                hand.Buzz(hand.Buzzer.Buzz_BeginInteraction);
                            }
                        }
                    }

                    if (EnableDebugLogging)
                    {
                        Debug.Log("[RadiationZone] Applied " + finalPlayerDamage + " damage. Current Health: " + GM.CurrentPlayerBody.Health);
                    }
                }
            }
            else
            {
                if (m_wasPlayerInside)
                {
                    m_wasPlayerInside = false;
                    RestoreBaseGameHitFlash();
                }
            }
        }

        // 2. Check Sosigs via OverlapSphereNonAlloc
        if (SosigLayerMask.value != 0)
        {
            // A zero mask skips enemies entirely. Triggers are included, so trigger colliders on
            // the mask's layers also count.
            int hitCount = Physics.OverlapSphereNonAlloc(zonePos, Radius, m_hitBuffer, SosigLayerMask, QueryTriggerInteraction.Collide);
            // One Sosig has several linked body parts with their own colliders; the set makes each
            // Sosig take damage only once per tick.
            HashSet<Sosig> hitSosigs = new HashSet<Sosig>();

            for (int i = 0; i < hitCount; i++)
            {
                Collider col = m_hitBuffer[i];
                if (col == null) continue;

                SosigLink link = col.GetComponent<SosigLink>();
                if (link != null && link.S != null && link.S.BodyState != Sosig.SosigBodyState.Dead)
                {
                    Sosig s = link.S;
                    if (!hitSosigs.Contains(s))
                    {
                        hitSosigs.Add(s);

                        // Distance is taken to the first of that Sosig's links found, so the
                        // falloff depends on which part the overlap returned first.
                        float sosigDist = Vector3.Distance(zonePos, link.transform.position);
                        float sosigIntensity = 1f;
                        if (UseDistanceFalloff)
                        {
                            sosigIntensity = Mathf.Clamp01(1f - (sosigDist / Radius));
                        }

                        float sosigDamage = MaxDamagePerSecond * sosigIntensity * deltaTime;
                        if (sosigDamage > 0f)
                        {
                            // The damage goes in the fourth amount argument with the first three
                            // zero, at that link's position and against that link.
                            s.ProcessDamage(0f, 0f, 0f, sosigDamage, link.transform.position, link);

                            if (EnableDebugLogging)
                            {
                                Debug.Log("[RadiationZone] Applied " + sosigDamage + " to Sosig: " + s.gameObject.name);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stops new damage particles and clears those already emitted, so the direct health loss in
    /// ApplyRadiationTick shows no hit flash.
    /// </summary>
    private void MuteBaseGameHitFlash()
    {
        if (GM.CurrentPlayerBody == null) return;

        if (GM.CurrentPlayerBody.PSystemDamage != null)
        {
            var emission = GM.CurrentPlayerBody.PSystemDamage.emission;
            emission.enabled = false;
            GM.CurrentPlayerBody.PSystemDamage.Clear();
        }

        if (GM.CurrentPlayerBody.PSystemDamageLight != null)
        {
            var emission = GM.CurrentPlayerBody.PSystemDamageLight.emission;
            emission.enabled = false;
            GM.CurrentPlayerBody.PSystemDamageLight.Clear();
        }
    }

    /// <summary>
    /// Only re-enables emission; nothing is emitted again for damage already taken.
    /// </summary>
    private void RestoreBaseGameHitFlash()
    {
        if (GM.CurrentPlayerBody == null) return;

        if (GM.CurrentPlayerBody.PSystemDamage != null)
        {
            var emission = GM.CurrentPlayerBody.PSystemDamage.emission;
            emission.enabled = true;
        }

        if (GM.CurrentPlayerBody.PSystemDamageLight != null)
        {
            var emission = GM.CurrentPlayerBody.PSystemDamageLight.emission;
            emission.enabled = true;
        }
    }

    /// <summary>
    /// Returns 0 at or beyond Radius, 1 anywhere inside when falloff is off, otherwise the same
    /// linear curve the tick uses; RadiationOverlay calls this on every active zone each frame.
    /// </summary>
    public float GetIntensityAtPoint(Vector3 point)
    {
        float dist = Vector3.Distance(transform.position, point);
        if (dist >= Radius) return 0f;

        if (!UseDistanceFalloff) return 1f;

        return Mathf.Clamp01(1f - (dist / Radius));
    }

    /// <summary>
    /// Editor gizmo: a translucent and a wire green sphere for the damage radius, plus a yellow
    /// sphere for SpreadRadius on zones that will scatter.
    /// </summary>
    void OnDrawGizmosSelected()
    {
        Gizmos.color = new Color(0f, 1f, 0.2f, 0.25f);
        Gizmos.DrawSphere(transform.position, Radius);
        Gizmos.color = Color.green;
        Gizmos.DrawWireSphere(transform.position, Radius);

        if (AutoSpreadOnStart && !m_isClone)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireSphere(transform.position, SpreadRadius);
        }
    }
}
