/*
 * A press button that switches a picture-in-picture scope's night vision or thermal view on and
 * off, depending on Mode. Each press flips _isOn, sets the scope's two flags so at most one is
 * enabled, applies them with UpdateScopeParams and plays a sound. FVRUpdate separately eases the
 * button geometry between its off and on values by rotation or position. Start clears both flags
 * so the scope begins in the same off state as _isOn.
 */
using UnityEngine;
using FistVR;

public class PIPScopeVisionToggle : FVRInteractiveObject
{
    [Header("Required References")]
    public PIPScope PScope;
    public PIPScopeController PScopeController;

    [Header("Button Animation")]
    public Transform ButtonGeo;

    [Header("Audio")]
    public AudioEvent AudEvent_TurnOn;
    public AudioEvent AudEvent_TurnOff;

    [Header("Vision Mode")]
    public VisionMode Mode = VisionMode.NightVision;    // NightVision or Thermal

    public AnimMode ButtonAnimMode = AnimMode.Rotation;
    public Axis ButtonAxis = Axis.Z;
    public float ButtonOffValue = 0f;
    public float ButtonOnValue = 90f;
    public float AnimSpeed = 4f;

    private bool _isOn = false;
    private float m_curLerp = 0f;
    private float m_tarLerp = 0f;
    /// <summary>
    /// Starting at -1 makes the first FVRUpdate write the off pose, since the difference from 0 is
    /// 1, well over the 0.001 threshold.
    /// </summary>
    private float m_lastLerp = -1f;

    public enum AnimMode { Rotation, Position }
    public enum Axis { X, Y, Z }
    public enum VisionMode { NightVision, Thermal }

    public override void Awake()
    {
        // This is set before base.Awake runs.
        IsSimpleInteract = true;   // button can only be pressed, not held
        base.Awake();
    }

    public override void Start()
    {
        // Disable both at startup — state is driven by TurnOn/TurnOff only
        if (PScope != null)
        {
            PScope.enableNightvision = false;
            PScope.enableThermal = false;
        }
        if (PScopeController != null)
            PScopeController.UpdateScopeParams();
    }

    public override void SimpleInteraction(FVRViveHand hand)
    {
        base.SimpleInteraction(hand);
        Toggle();
    }

    private void Toggle()
    {
        if (_isOn)
            TurnOff();
        else
            TurnOn();
    }

    private void TurnOn()
    {
        if (_isOn) return;
        _isOn = true;
        // State and target are set before the reference check, so with missing references the
        // button still animates and toggles, but the scope is unchanged and no sound plays.
        m_tarLerp = 1f;

        if (PScope == null || PScopeController == null)
        {
            Debug.LogWarning("[PIPScopeVisionToggle] PScope or PScopeController is not assigned.");
            return;
        }

        // Exactly one flag is set, so switching Mode between presses never leaves both enabled.
        switch (Mode)
        {
            case VisionMode.NightVision:
                PScope.enableNightvision = true;
                PScope.enableThermal = false;
                break;

            case VisionMode.Thermal:
                PScope.enableNightvision = false;
                PScope.enableThermal = true;
                break;
        }

        PScopeController.UpdateScopeParams();

        if (AudEvent_TurnOn != null)
            SM.PlayGenericSound(AudEvent_TurnOn, transform.position);
    }

    private void TurnOff()
    {
        if (!_isOn) return;
        _isOn = false;
        m_tarLerp = 0f;

        if (PScope == null || PScopeController == null)
        {
            Debug.LogWarning("[PIPScopeVisionToggle] PScope or PScopeController is not assigned.");
            return;
        }

        // Turning off clears both flags whatever Mode is.
        PScope.enableNightvision = false;
        PScope.enableThermal = false;
        PScopeController.UpdateScopeParams();

        if (AudEvent_TurnOff != null)
            SM.PlayGenericSound(AudEvent_TurnOff, transform.position);
    }

    public override void FVRUpdate()
    {
        base.FVRUpdate();

        // With AnimSpeed 4 a full travel takes 0.25 seconds, for example about 0.067 of the range
        // per frame at 60 frames per second.
        m_curLerp = Mathf.MoveTowards(m_curLerp, m_tarLerp, Time.deltaTime * AnimSpeed);

        // Geometry is written only while the lerp value is still changing.
        if (ButtonGeo != null && Mathf.Abs(m_curLerp - m_lastLerp) > 0.001f)
        {
            // For example, a lerp of 0.5 with the default values 0 and 90 gives 45.
            float val = Mathf.Lerp(ButtonOffValue, ButtonOnValue, m_curLerp);

            if (ButtonAnimMode == AnimMode.Rotation)
            {
                switch (ButtonAxis)
                {
                    // Rotation mode zeroes the other two angles, while position mode below keeps
                    // the other two coordinates.
                    case Axis.X: ButtonGeo.localEulerAngles = new Vector3(val, 0f, 0f); break;
                    case Axis.Y: ButtonGeo.localEulerAngles = new Vector3(0f, val, 0f); break;
                    case Axis.Z: ButtonGeo.localEulerAngles = new Vector3(0f, 0f, val); break;
                }
            }
            else
            {
                Vector3 cur = ButtonGeo.localPosition;
                switch (ButtonAxis)
                {
                    case Axis.X: ButtonGeo.localPosition = new Vector3(val, cur.y, cur.z); break;
                    case Axis.Y: ButtonGeo.localPosition = new Vector3(cur.x, val, cur.z); break;
                    case Axis.Z: ButtonGeo.localPosition = new Vector3(cur.x, cur.y, val); break;
                }
            }
        }

        m_lastLerp = m_curLerp;
    }
}
