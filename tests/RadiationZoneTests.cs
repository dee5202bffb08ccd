/*
 * Drives RadiationZone against a real FVRPlayerBody, Sosig components and a ground collider,
 * stepping simulated time and checking health loss, the non-lethal floor, damage per Sosig, the
 * muted hit particles, ground-seeking spread copies and the intensity curve. The constructor
 * builds one player and registers it globally, and each test then moves its head to put the player
 * inside or outside a zone. Every test configures its zone before activating the zone's
 * GameObject.
 */
using FistVR;
using UnityEngine;
using Xunit;

public class RadiationZoneTests : HostTest
{
    private readonly FVRPlayerBody m_body;

    /// <summary>
    /// The two particle systems are the hit flash that the muting test inspects; setting
    /// GM.CurrentPlayerBody is how the zones reach this body, as no test hands it to them.
    /// </summary>
    public RadiationZoneTests()
    {
        GameObject player = Obj("Player");
        m_body = player.AddComponent<FVRPlayerBody>();
        m_body.Head = Obj("Head", player).transform;
        m_body.PSystemDamage = Obj("Damage", player).AddComponent<ParticleSystem>();
        m_body.PSystemDamageLight = Obj("DamageLight", player).AddComponent<ParticleSystem>();
        player.SetActive(true);
        GM.CurrentPlayerBody = m_body;
    }

    /// <summary>
    /// Only positions the zone; callers set fields such as CanKillPlayer or AutoSpreadOnStart
    /// before activating its GameObject.
    /// </summary>
    private static RadiationZone Zone(Vector3 pos)
    {
        GameObject go = Obj("Zone");
        go.transform.position = pos;
        return go.AddComponent<RadiationZone>();
    }

    [Fact]
    public void OneSecondFiveMetresInsideTakesAboutFifteenHealth()
    {
        // At 5 m the intensity is 0.5 (see the intensity test), and 8 steps of 0.125 s make one
        // second, so at 30 per second full strength the loss is 30 x 0.5 x 1 = 15, which the
        // assertion expects to leave 85.
        Zone(Vector3.zero).gameObject.SetActive(true);
        m_body.Head.position = new Vector3(5f, 0f, 0f);

        Step(8, 0.125f);

        Assert.Equal(85f, m_body.Health, 2);
        Assert.False(m_body.IsDead);
    }

    [Fact]
    public void NonLethalCapStopsAtThresholdAndLethalZoneKills()
    {
        // At 1 m the intensity is 0.9, about 27 health a second, so 40 steps of 0.25 s (10 s)
        // would take far more than the player has; with CanKillPlayer off, health is expected to
        // be held at 10.
        RadiationZone zone = Zone(Vector3.zero);
        zone.CanKillPlayer = false;
        zone.gameObject.SetActive(true);
        m_body.Head.position = new Vector3(1f, 0f, 0f);

        Step(40, 0.25f);
        Assert.Equal(10f, m_body.Health, 3);
        Assert.False(m_body.IsDead);

        // Turning lethality back on while still inside: one more second at about 27 per second
        // takes the remaining 10 below zero, and the body reports dead.
        zone.CanKillPlayer = true;
        Step(4, 0.25f);
        Assert.True(m_body.Health <= 0f);
        Assert.True(m_body.IsDead);
    }

    [Fact]
    public void SosigOnMaskIsDamagedOncePerTickWhateverItsLinks()
    {
        RadiationZone zone = Zone(Vector3.zero);
        // Only layer 9 is on the mask; the three links sit on layer 9 about 2 to 2.1 m from the
        // centre, all inside the zone, yet one hit per Sosig, not per link, is expected.
        zone.SosigLayerMask = 1 << 9;
        GameObject enemy = Obj("Sosig");
        Sosig sosig = enemy.AddComponent<Sosig>();
        for (int i = 0; i < 3; i++)
        {
            GameObject link = Obj("Link" + i, enemy, new Vector3(2f, i * 0.3f, 0f));
            Box(link, new Vector3(0.2f, 0.2f, 0.2f), 9);
            link.AddComponent<SosigLink>().S = sosig;
        }
        GameObject other = Obj("OtherLayer");
        Sosig offMask = other.AddComponent<Sosig>();
        // This Sosig's only link is on layer 3, off the mask, so it must take no damage.
        Box(other, Vector3.one, 3).gameObject.AddComponent<SosigLink>().S = offMask;
        // With the head 50 m away the player is out of range, so only the Sosigs are affected.
        m_body.Head.position = new Vector3(50f, 0f, 0f);
        zone.gameObject.SetActive(true);
        enemy.SetActive(true);
        other.SetActive(true);

        Step(1, 0.25f);

        // The first link found is 2 m out: intensity 0.8, so 30 x 0.8 x 0.25.
        Assert.Equal(6f, sosig.DamageTaken, 3);
        Assert.Equal(0f, offMask.DamageTaken);
        // Once the Sosig is in the Dead body state, a further tick adds no damage.
        sosig.BodyState = Sosig.SosigBodyState.Dead;
        Step(1, 0.25f);
        Assert.Equal(6f, sosig.DamageTaken, 3);
    }

    [Fact]
    public void HitFlashIsMutedInsideAndRestoredOnLeaving()
    {
        Zone(Vector3.zero).gameObject.SetActive(true);
        m_body.Head.position = new Vector3(3f, 0f, 0f);

        // At 3 m the player is inside and both hit-flash emitters are switched off; at 30 m, well
        // past the 10.5 m point where intensity is already zero, they are switched back on.
        Step(1, 0.25f);
        Assert.False(m_body.PSystemDamage.emission.enabled);
        Assert.False(m_body.PSystemDamageLight.emission.enabled);

        m_body.Head.position = new Vector3(30f, 0f, 0f);
        Step(1, 0.25f);
        Assert.True(m_body.PSystemDamage.emission.enabled);
        Assert.True(m_body.PSystemDamageLight.emission.enabled);
    }

    [Fact]
    public void AutoSpreadPlacesCopiesOnlyWhereGroundIsFound()
    {
        // Ground under the half of the spread circle with x >= 0, its top at y = -1.
        GameObject ground = Obj("Ground");
        ground.transform.position = new Vector3(35f, -1.5f, 0f);
        Box(ground, new Vector3(70f, 1f, 140f));
        ground.SetActive(true);
        RadiationZone zone = Zone(Vector3.zero);
        zone.AutoSpreadOnStart = true;
        // Of 40 requested copies, only spots with ground beneath are expected to get one: at least
        // one and fewer than 40, none with x below 0, each at y = -0.9, which is 0.1 m above the
        // ground's top.
        zone.NumberOfZonesToSpread = 40;
        m_body.Head.position = new Vector3(500f, 0f, 0f);
        zone.gameObject.SetActive(true);

        Step();

        int copies = RadiationZone.ActiveZones.Count - 1;
        Assert.InRange(copies, 1, 39);
        foreach (RadiationZone copy in RadiationZone.ActiveZones)
        {
            if (copy == zone) continue;
            Assert.StartsWith("RadiationZone_Scattered_", copy.name);
            Assert.True(copy.transform.position.x >= 0f);
            Assert.Equal(-0.9f, copy.transform.position.y, 3);
            // Copies must not spread again themselves.
            Assert.False(copy.AutoSpreadOnStart);
        }

        // Deactivating the original is expected to remove every scattered copy from ActiveZones as
        // well as itself.
        zone.gameObject.SetActive(false);
        Step();
        Assert.Empty(RadiationZone.ActiveZones);
    }

    [Fact]
    public void IntensityAtCentreHalfRadiusAndOutside()
    {
        // The zone sits off the origin, so distances are measured from its own position: 5 m away
        // gives 0.5 and 10.5 m gives 0, which fits a linear drop over a 10 m radius.
        RadiationZone zone = Zone(new Vector3(0f, 0f, 10f));
        zone.gameObject.SetActive(true);

        Assert.Equal(1f, zone.GetIntensityAtPoint(new Vector3(0f, 0f, 10f)), 4);
        Assert.Equal(0.5f, zone.GetIntensityAtPoint(new Vector3(0f, 5f, 10f)), 4);
        Assert.Equal(0f, zone.GetIntensityAtPoint(new Vector3(0f, 0f, 20.5f)));
        // With falloff off, the same 5 m point reads full intensity.
        zone.UseDistanceFalloff = false;
        Assert.Equal(1f, zone.GetIntensityAtPoint(new Vector3(0f, 5f, 10f)));
    }
}
