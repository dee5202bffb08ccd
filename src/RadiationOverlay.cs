/*
 * Tints the player's view green in proportion to the strongest radiation exposure at the head. A
 * quad is built and parented just in front of the eye camera once the player exists, with retries
 * each frame until then. Each frame the highest GetIntensityAtPoint value over
 * RadiationZone.ActiveZones sets a target opacity, optionally moved by a sine pulse, and the shown
 * opacity eases toward it. The quad's renderer is switched off whenever the opacity is near zero,
 * and the quad and its material are destroyed along with this component.
 */
using UnityEngine;
using FistVR;

public class RadiationOverlay : MonoBehaviour
{
    [Tooltip("The tint color of the radiation screen overlay.")]
    public Color OverlayColor = new Color(0.15f, 0.85f, 0.2f, 1f);
    
    [Range(0f, 1f)]
    [Tooltip("Maximum opacity of the overlay at maximum radiation exposure.")]
    public float MaxAlpha = 0.4f;
    
    [Tooltip("Speed at which the overlay fades in and out.")]
    public float FadeSpeed = 3.0f;

    [Tooltip("Optional texture for vignette, grain, or dirty lens. If empty, uses a smooth tint.")]
    public Texture2D CustomOverlayTexture;

    [Tooltip("If true, the overlay gently pulses while inside radiation.")]
    public bool EnablePulsing = true;
    
    [Tooltip("How fast the pulse cycles in seconds.")]
    public float PulseSpeed = 2.0f;
    
    [Range(0f, 0.5f)]
    [Tooltip("Amount of opacity variation during a pulse.")]
    public float PulseAmount = 0.15f;

    [Tooltip("Prints overlay intensity values to the Unity console.")]
    public bool EnableDebugLogging = false;

    private Camera m_playerCam;
    private GameObject m_overlayQuad;
    private MeshRenderer m_quadRenderer;
    private Material m_overlayMaterial;
    /// <summary>
    /// Opacity actually shown; it trails the target by at most FadeSpeed per second.
    /// </summary>
    private float m_currentAlpha;

    void Start()
    {
        // Attempt early initialization if player is already loaded
        InitializeCameraOverlay();
    }

    void Update()
    {
        // Also catches a camera or quad destroyed since setup; InitializeCameraOverlay then
        // destroys any old quad and builds a new one.
        if (m_playerCam == null || m_quadRenderer == null)
        {
            // Retry initialization if player was not ready at Start
            InitializeCameraOverlay();
            if (m_playerCam == null)
            {
                return;
            }
        }

        float targetIntensity = 0f;

        // Check strongest zone intersecting the player head
        if (GM.CurrentPlayerBody != null && GM.CurrentPlayerBody.Head != null)
        {
            Vector3 headPos = GM.CurrentPlayerBody.Head.position;
            
            // We reference RadiationZone.ActiveZones here. 
            for (int i = 0; i < RadiationZone.ActiveZones.Count; i++)
            {
                RadiationZone zone = RadiationZone.ActiveZones[i];
                if (zone != null)
                {
                    float zoneIntensity = zone.GetIntensityAtPoint(headPos);
                    // Zones do not add up: overlapping zones show only the strongest one.
                    if (zoneIntensity > targetIntensity)
                    {
                        targetIntensity = zoneIntensity;
                    }
                }
            }
        }

        // Target opacity: intensity 0.5 with MaxAlpha 0.4 gives 0.2; the shown alpha then moves
        // toward it by at most Time.deltaTime times FadeSpeed per frame, so with FadeSpeed 3
        // rising from 0 to 0.2 takes about 0.07 s.
        float desiredAlpha = targetIntensity * MaxAlpha;

        if (EnablePulsing && targetIntensity > 0.01f)
        {
            // The sine of Time.time times PulseSpeed times pi repeats every 2 / PulseSpeed
            // seconds, so the default 2 gives one pulse per second, swinging a target of 0.2
            // between 0.05 and 0.35.
            float pulse = Mathf.Sin(Time.time * PulseSpeed * Mathf.PI) * PulseAmount;
            desiredAlpha = Mathf.Clamp(desiredAlpha + pulse, 0f, 1f);
        }

        // Interpolate towards desired alpha
        m_currentAlpha = Mathf.MoveTowards(m_currentAlpha, desiredAlpha, Time.deltaTime * FadeSpeed);

        // Apply alpha to overlay
        if (m_currentAlpha > 0.001f)
        {
            // The quad is drawn only while alpha stays above 0.001; below that the renderer is
            // switched off.
            if (!m_quadRenderer.enabled)
            {
                m_quadRenderer.enabled = true;
            }

            Color c = OverlayColor;
            c.a = m_currentAlpha;
            m_overlayMaterial.color = c;

            if (EnableDebugLogging)
            {
                Debug.Log("[RadiationOverlay] Intensity: " + targetIntensity + " | Alpha: " + m_currentAlpha);
            }
        }
        else
        {
            if (m_quadRenderer.enabled)
            {
                m_quadRenderer.enabled = false;
            }
        }
    }

    /// <summary>
    /// Does nothing until the player body and its EyeCam exist, which is why Update keeps calling
    /// it.
    /// </summary>
    private void InitializeCameraOverlay()
    {
        if (GM.CurrentPlayerBody == null || GM.CurrentPlayerBody.EyeCam == null)
        {
            return;
        }

        m_playerCam = GM.CurrentPlayerBody.EyeCam;

        // Destroy existing overlay if re-initialized
        if (m_overlayQuad != null)
        {
            // Prevents a second quad when setup runs again after the camera changed.
            Destroy(m_overlayQuad);
        }
        if (m_overlayMaterial != null)
        {
            // The old quad's material was made here too, so it goes with it.
            Destroy(m_overlayMaterial);
        }

        // Create a flat camera-aligned quad
        m_overlayQuad = GameObject.CreatePrimitive(PrimitiveType.Quad);
        m_overlayQuad.name = "Radiation_Camera_Overlay";
        
        // Remove the auto-generated collider
        Collider col = m_overlayQuad.GetComponent<Collider>();
        if (col != null)
        {
            // Removing the primitive's collider keeps the quad, which sits at the player's eye,
            // out of physics and raycasts.
            Destroy(col);
        }

        // Parent to camera
        m_overlayQuad.transform.SetParent(m_playerCam.transform);
        
        // Place immediately in front of lens, just beyond near clipping plane
        m_overlayQuad.transform.localPosition = new Vector3(0f, 0f, m_playerCam.nearClipPlane + 0.02f);
        // Placed 0.02 m past the near clip plane along the camera's forward axis, so it is drawn
        // rather than clipped.
        m_overlayQuad.transform.localRotation = Quaternion.identity;
        
        // Scale to cover entire vertical and horizontal FOV safely
        m_overlayQuad.transform.localScale = new Vector3(0.5f, 0.5f, 1f);

        // Setup material and renderer
        m_quadRenderer = m_overlayQuad.GetComponent<MeshRenderer>();
        m_quadRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        m_quadRenderer.receiveShadows = false;

        // Use Unity's built-in default sprite shader which safely supports global transparency, blending, and tint
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            shader = Shader.Find("UI/Default");
        }
        m_overlayMaterial = new Material(shader);

        if (CustomOverlayTexture != null)
        {
            m_overlayMaterial.mainTexture = CustomOverlayTexture;
        }

        // Set initial transparent color
        Color initial = OverlayColor;
        initial.a = 0f;
        m_overlayMaterial.color = initial;

        m_quadRenderer.material = m_overlayMaterial;
        // Starts hidden at alpha 0; Update enables it once exposure raises the alpha.
        m_quadRenderer.enabled = false;
    }

    void OnDisable()
    {
        if (m_quadRenderer != null)
        {
            m_quadRenderer.enabled = false;
        }
    }

    void OnDestroy()
    {
        if (m_overlayMaterial != null)
        {
            // The material was made here with new Material, so it is destroyed here along with the
            // quad.
            Destroy(m_overlayMaterial);
        }
        if (m_overlayQuad != null)
        {
            Destroy(m_overlayQuad);
        }
    }
}
