/*
 * Drives a laser-and-rangefinder attachment. Each frame, Update resolves the mounted firearm,
 * picks up laser setting changes made elsewhere, polls hand-controller shortcuts and counts down
 * to screen sleep. It then raycasts on a timer while a scan is active, reads the aperture's
 * heading, pitch and cant, re-solves ballistics only when an input has moved, and redraws the
 * active screen page. Knob and button components call SetModeIndex, OffsetMode and the Notify
 * methods, which route through ExecuteAction and the mode list. The mode index, the laser's
 * SettingsIndex and _lastKnownLaserSettingsIndex must stay in step, so every internal laser change
 * goes through SyncLaserSettingsIndex. Range, sensor and solver results are cached in fields that
 * the display code only reads.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using FistVR;

/// <summary>
/// AdvanceLaserSightController.cs
/// Core brain of the Advanced Laser Sight & Optional Rangefinder.
/// 
/// Responsibilities:
/// - Holds an adjustable list of LaserModeEntry presets (names, angles, laser & LRF behaviors).
/// - Auto-syncs with LaserLightAttachment.SettingsIndex when changed in LaserLightAttachment.UI.
/// - Manages Aperture raycasting, distance averaging, and heading, pitch and cant sensor reading.
/// - Calculates calibrated ballistic holdover (MIL/MOA) and transonic range (TSR).
/// - Responds to physical mode knob & button calls, and H3VR controller shortcuts.
/// - Displays all telemetry on an OLED Canvas with 2 switchable pages.
/// - Supports screen sleep, orientation rotation, yards/meters, and inactivity timeouts.
/// </summary>
public class AdvanceLaserSightController : MonoBehaviour
{
    // ==========================================
    // INNER ENUMS & CLASSES
    // ==========================================

    public enum LrfButtonAction
    {
        /// <summary>
        /// None makes ExecuteAction return at once, with no click or redraw, and
        /// RoleHasDoubleAction treats it as no double binding.
        /// </summary>
        None,
        RangePulse,                 // Fires single pulse LRF measurement
        MomentaryRangeScan,         // Scans while holding button, stops on release
        ToggleContinuousScan,       // Toggles continuous measurement
        LaserLatchOn,               // Sets LaserSettingIndex to active laser
        LaserOff,                   // Sets LaserSettingIndex to 0 (laser off)
        ToggleLaser,                // Toggles laser on/off
        MomentaryLaser,             // Activates laser while held, off on release
        CycleDisplayPage,           // Switches OLED page (Solution <-> Info)
        CycleUnitsDistance,         // Toggles Meters <-> Yards
        CycleUnitsBallistic,        // Toggles MIL <-> MOA holdover
        RotateScreen,               // Rotates OLED display by 90 degrees
        CycleZeroDistance,          // Steps through zero distance presets (50m, 100m, 200m, 300m)
        CycleModeForward,           // Advances Mode Knob to next dial position
        CycleModeBackward,          // Advances Mode Knob to previous dial position
        ToggleSleep                 // Toggles OLED sleep state and backlight shutdown
    }

    /// <summary>
    /// Off clears the range reading in SetModeIndex and shows "---". SinglePulse has no automatic
    /// scanning, so the range changes only through RangePulse or a held MomentaryRangeScan.
    /// ContinuousScan makes Update raycast at ContinuousScanRateHz while the mode is active and the
    /// screen is awake.
    /// </summary>
    public enum LrfRangeMode
    {
        Off,
        SinglePulse,
        ContinuousScan
    }

    /// <summary>
    /// ConfiguredZeroRange derives the launch angle from a simulated flat flight to the selected
    /// zero distance. MuzzleToLrfAlignment uses the muzzle's angle relative to RangeAperture plus
    /// the firearm's fixed drop. It falls back to the configured zero when the firearm has no
    /// muzzle transform.
    /// </summary>
    public enum LrfZeroSource
    {
        ConfiguredZeroRange,
        MuzzleToLrfAlignment
    }

    /// <summary>
    /// One dial position. An entry with RangefinderBehavior Off and LaserSettingIndex 0 is treated
    /// as the power-off position: selecting it sleeps the screen, and WakeFromSleep refuses to wake
    /// it. Several entries may share a LaserSettingIndex; an external laser change maps back to the
    /// first of them.
    /// </summary>
    [System.Serializable]
    public class LaserModeEntry
    {
        [Tooltip("Short text label displayed on the OLED for this dial position (e.g. OFF, P, R, VL, IR).")]
        public string ModeName = "OFF";

        [Tooltip("Target rotation angle in degrees on the Mode Knob for this position.")]
        public float KnobAngle = 0f;

        /// <summary>
        /// Values above zero are also what SetLaserState relights. With 0 or -1, laser-on actions
        /// use QuickLaserSettingIndex instead. Indices past the end of the laser's Settings are
        /// clamped to its last setting.
        /// </summary>
        [Tooltip("Index inside LaserLightAttachment.Settings to activate. Set to -1 to leave laser settings unchanged.")]
        public int LaserSettingIndex = 0;

        [Tooltip("Rangefinder raycast behavior while in this mode.")]
        public LrfRangeMode RangefinderBehavior = LrfRangeMode.Off;

        /// <summary>
        /// Only matters while EnableBallisticSolver is on. When false, page 1 shows "---" for
        /// elevation and the solver's cache keys are left untouched.
        /// </summary>
        [Tooltip("Enables ballistic holdover output while in this mode.")]
        public bool AllowBallisticSolver = true;
    }

    // ==========================================
    // EXPLICIT CORE REFERENCES
    // ==========================================

    [Header("Core References")]
    [Tooltip("Main FVRFireArmAttachment component on the prefab root. Used to detect the mounted parent firearm.")]
    public FVRFireArmAttachment Attachment;

    /// <summary>
    /// When null, every laser action does nothing and external-change tracking is skipped.
    /// </summary>
    [Tooltip("Optional LaserLightAttachment component synced with the mode dial and L button.")]
    public LaserLightAttachment LaserAttachment;

    /// <summary>
    /// When set, ResolveMountedFireArm returns it even if the unit is neither mounted nor held, and
    /// holding it makes IsUnitInteractable true.
    /// </summary>
    [Tooltip("Optional explicit firearm override if permanently integrated onto a weapon.")]
    public FVRFireArm OverrideFireArm;

    /// <summary>
    /// Awake fills it with this transform when empty, and every reader still falls back to this
    /// transform, so a later null resolves the same way.
    /// </summary>
    [Tooltip("Transform whose forward vector aims the rangefinder, compass, pitch, and cant sensors. Defaults to this transform if empty.")]
    public Transform RangeAperture;

    /// <summary>
    /// Disabled once in Awake; nothing here re-enables it or checks it again.
    /// </summary>
    [Tooltip("Optional legacy script (such as OS2 RangeFinder_Raycast or FistVR.RangeFinder) to disable on Awake.")]
    public MonoBehaviour LegacyRangefinderToDisable;

    /// <summary>
    /// A nonzero mask is always used as is. With mask 0 and UseH3VRLaserMaskIfZero off, the raycast
    /// runs with mask 0, and every reading comes back as a miss at MaxRangeMeters.
    /// </summary>
    [Header("Rangefinder Raycast Settings")]
    [Tooltip("Physics LayerMask used for rangefinder raycasts. Leave as Nothing (0) to automatically use H3VR's laser hit mask.")]
    public LayerMask RaycastLayerMask;

    [Tooltip("Enables verbose console logging for debugging.")]
    public bool EnableDebugLogging = false;

    [Tooltip("If RaycastLayerMask is 0 (Nothing), automatically pulls ManagerSingleton<FXM>.Instance.LM_LaserHit.")]
    public bool UseH3VRLaserMaskIfZero = true;

    /// <summary>
    /// Also the distance recorded for misses (drawn as INF), and the farthest distance the
    /// transonic simulation follows before giving up on a TSR.
    /// </summary>
    [Tooltip("Maximum measurable range in meters.")]
    public float MaxRangeMeters = 2000f;

    /// <summary>
    /// Rates at or below 0.1 Hz are replaced in Update by a fixed 0.1 s interval. For example, 10
    /// Hz gives one raycast every 0.1 s.
    /// </summary>
    [Tooltip("Raycasts per second while in ContinuousScan or MomentaryRangeScan.")]
    public float ContinuousScanRateHz = 10f;

    [Tooltip("Smooths continuous scan readings using a rolling circular average buffer matching vanilla RangeFinder.")]
    public bool UseRollingDistanceAverage = true;

    /// <summary>
    /// A value of 1 or less turns averaging off, so each raycast replaces the range outright.
    /// </summary>
    [Tooltip("Number of raycast distance samples to average during continuous scanning.")]
    public int RollingAverageSamples = 10;

    // ==========================================
    // MODES & INITIALIZATION
    // ==========================================

    [Header("Mode List (Adjustable)")]
    [Tooltip("Ordered list of selector dial positions. Edit names, angles, laser indices, and rangefinder modes freely.")]
    public List<LaserModeEntry> Modes = new List<LaserModeEntry>();

    /// <summary>
    /// Start clamps it into the mode list and applies it without the mode-change sound.
    /// </summary>
    [Tooltip("Starting mode index on spawn.")]
    public int InitialModeIndex = 0;

    /// <summary>
    /// SetLaserState uses it whenever the active mode's own LaserSettingIndex is 0 or negative.
    /// SyncLaserSettingsIndex clamps it like any other index.
    /// </summary>
    [Tooltip("LaserLightAttachment.Settings index activated when firing the laser via the L button while on a non-laser mode.")]
    public int QuickLaserSettingIndex = 1;

    /// <summary>
    /// Start clamps it to 0..3 before the rotation is applied.
    /// </summary>
    [Tooltip("Initial screen orientation: 0=Up, 1=Left, 2=Down, 3=Right.")]
    public int InitialScreenOrientation = 0;

    /// <summary>
    /// Start clamps it to 0..1, and SetActivePage turns anything but 1 into page 0.
    /// </summary>
    [Tooltip("Starting OLED page: 0=Ballistic Solution, 1=Ballistic Settings Info.")]
    public int InitialPageIndex = 0;

    // ==========================================
    // DISPLAY & SLEEP PREFS
    // ==========================================

    [Header("Display & Power Preferences")]
    [Tooltip("Displays distances (Range and TSR) in yards instead of meters when true.")]
    public bool UseYards = false;

    /// <summary>
    /// Only WakeFromSleep and ToggleSleep reset the countdown. Physical button gestures and mode
    /// changes call WakeFromSleep; controller shortcuts, button releases and scanning do not.
    /// </summary>
    [Tooltip("Seconds of inactivity before the OLED enters sleep mode. Set to 0 to never sleep.")]
    public float SleepTimeoutSeconds = 30f;

    /// <summary>
    /// SetSleeping toggles this object. While asleep, Update also skips sensor reads, solving and
    /// redraws, so the texts keep their last values until the screen wakes.
    /// </summary>
    [Header("OLED Screen & Pages")]
    [Tooltip("Optional root Canvas GameObject toggled off when the OLED goes to sleep.")]
    public GameObject ScreenCanvasObject;

    /// <summary>
    /// ApplyScreenOrientation rotates it in 90 degree steps; orientation 3 uses -90 rather than
    /// 270.
    /// </summary>
    [Tooltip("RectTransform rotated on its local Z-axis when rotating screen orientation (Up/Left/Down/Right).")]
    public RectTransform ScreenRoot;

    /// <summary>
    /// Only one of the two page objects is active at a time. UpdateOledDisplay writes only the
    /// active page's texts, so the hidden page keeps stale values until it is shown again.
    /// </summary>
    [Tooltip("Parent GameObject holding Page 1 (Ballistic Solution Display) UI Text elements.")]
    public GameObject Page1_SolutionObject;

    [Tooltip("Parent GameObject holding Page 2 (Ballistic Setting Information Display) UI Text elements.")]
    public GameObject Page2_InfoObject;

    /// <summary>
    /// Coordinates appear only while there is a range solution that hit something. Otherwise page 1
    /// falls back to the incline line and page 2 to the zero line.
    /// </summary>
    [Tooltip("Shows target world X/Z/dY coordinates in P1_SecondaryText and P2_ZeroOrCoordsText instead of zero range.")]
    public bool ShowCoordinatesInsteadOfZero = false;

    // ==========================================
    // PAGE 1 UI ELEMENTS
    // ==========================================

    [Header("Page 1 UI Labels (Ballistic Solution)")]
    [Tooltip("Page 1: Compass heading label (e.g. 196 S).")]
    public Text P1_CompassText;

    [Tooltip("Page 1: Active mode label (e.g. R).")]
    public Text P1_ModeText;

    [Tooltip("Page 1: Ballistic units label (MIL or MOA).")]
    public Text P1_UnitsText;

    [Tooltip("Page 1: Ballistic elevation holdover label (e.g. E 0.13U or NO WPN).")]
    public Text P1_ElevationText;

    [Tooltip("Page 1: Optional secondary line (e.g. W 0.00L, pitch, or coordinates).")]
    public Text P1_SecondaryText;

    [Tooltip("Page 1: Range to target label (e.g. 159 Y or 145 M).")]
    public Text P1_RangeText;

    [Tooltip("Page 1: Cant angle label (e.g. CNT: 0).")]
    public Text P1_CantText;

    // ==========================================
    // PAGE 2 UI ELEMENTS
    // ==========================================

    [Header("Page 2 UI Labels (Ballistic Settings Info)")]
    [Tooltip("Page 2: Pitch angle label (e.g. PITCH: -1).")]
    public Text P2_PitchText;

    [Tooltip("Page 2: Transonic range label (e.g. TSR: 659 Y).")]
    public Text P2_TsrText;

    [Tooltip("Page 2: Cant angle label (e.g. CANT: -5).")]
    public Text P2_CantText;

    [Tooltip("Page 2: Active mode label (e.g. R).")]
    public Text P2_ModeText;

    [Tooltip("Page 2: Mounted firearm label (e.g. WEAPON: AR15 or NO WPN).")]
    public Text P2_WeaponText;

    [Tooltip("Page 2: Chambered/weapon caliber label (e.g. AMMO: 5.56 FMJ).")]
    public Text P2_AmmoText;

    [Tooltip("Page 2: Compass bearing label replacing wind speed (e.g. HDG: 196 S).")]
    public Text P2_CompassText;

    [Tooltip("Page 2: Zero distance or coordinates label replacing wind direction (e.g. ZERO: 100 M).")]
    public Text P2_ZeroOrCoordsText;

    // ==========================================
    // AUDIO & FEEDBACK
    // ==========================================

    [Header("Audio Events (H3VR Native)")]
    [Tooltip("Sound played when a range measurement completes.")]
    public AudioEvent AudEvent_RangeBeep;

    [Tooltip("Sound played when clicking a keypad button or changing OLED settings.")]
    public AudioEvent AudEvent_ButtonClick;

    [Tooltip("Sound played when changing selector modes.")]
    public AudioEvent AudEvent_ModeChange;

    // ==========================================
    // LEFT BUTTON (L) BINDINGS
    // ==========================================

    [Header("Left Button (L) Bindings")]
    [Tooltip("Action on single click of the Left button.")]
    public LrfButtonAction LeftButtonShortAction = LrfButtonAction.LaserOff;

    [Tooltip("Action on double click of the Left button.")]
    public LrfButtonAction LeftButtonDoubleAction = LrfButtonAction.LaserLatchOn;

    [Tooltip("Action when holding the Left button (MomentaryLaser turns off on release).")]
    public LrfButtonAction LeftButtonHoldAction = LrfButtonAction.MomentaryLaser;

    // ==========================================
    // MIDDLE BUTTON (M) BINDINGS
    // ==========================================

    [Header("Middle Button (M) Bindings")]
    [Tooltip("Action on single click of the Middle button.")]
    public LrfButtonAction MiddleButtonShortAction = LrfButtonAction.CycleDisplayPage;

    [Tooltip("Action on double click of the Middle button.")]
    public LrfButtonAction MiddleButtonDoubleAction = LrfButtonAction.CycleUnitsDistance;

    [Tooltip("Action when holding the Middle button.")]
    public LrfButtonAction MiddleButtonHoldAction = LrfButtonAction.RotateScreen;

    // ==========================================
    // RIGHT BUTTON (R) BINDINGS
    // ==========================================

    [Header("Right Button (R) Bindings")]
    [Tooltip("Action on single click of the Right button.")]
    public LrfButtonAction RightButtonShortAction = LrfButtonAction.RangePulse;

    [Tooltip("Action on double click of the Right button.")]
    public LrfButtonAction RightButtonDoubleAction = LrfButtonAction.CycleUnitsBallistic;

    [Tooltip("Action when holding the Right button (MomentaryRangeScan scans while held).")]
    public LrfButtonAction RightButtonHoldAction = LrfButtonAction.MomentaryRangeScan;

    // ==========================================
    // HAND CONTROLLER SHORTCUTS
    // ==========================================

    [Header("Hand Controller Shortcuts (While Held)")]
    [Tooltip("Enables controller shortcuts when a hand is directly holding the attachment or laser interface.")]
    public bool EnableControllerShortcuts = true;

    // ==========================================
    // BALLISTIC SOLVER
    // ==========================================

    [Header("Optional Ballistic Solver")]
    [Tooltip("Enables the optional onboard ballistic holdover and TSR solver.")]
    public bool EnableBallisticSolver = true;

    [Tooltip("Simulates actual H3VR BallisticProjectile drag and gravity step-by-step, falling back to BulletDropCurve if empty.")]
    public bool UseNumericalProjectileSim = true;

    [Tooltip("Determines whether holdover is computed against a configured zero distance or physical muzzle-to-LRF alignment.")]
    public LrfZeroSource ZeroSource = LrfZeroSource.ConfiguredZeroRange;

    [Tooltip("Selectable rifle zero distances in meters.")]
    public float[] ZeroDistanceOptionsMeters = new float[] { 50f, 100f, 200f, 300f };

    [Tooltip("Active index in ZeroDistanceOptionsMeters.")]
    public int ZeroDistanceIndex = 1; // 100m by default

    [Tooltip("Sight height over bore in meters used when EstimateSightHeightFromMuzzle is false or muzzle is unavailable.")]
    public float SightHeightOverBoreMeters = 0.05f;

    [Tooltip("Estimates sight height over bore automatically from RangeAperture vs firearm muzzle Y offset.")]
    public bool EstimateSightHeightFromMuzzle = true;

    [Tooltip("Displays ballistic holdover in MIL (MRAD) when true, or MOA when false.")]
    public bool UseMilInsteadOfMoa = true;

    [Tooltip("Integration time step in seconds for the optional numerical ballistic solver.")]
    public float SolverStepDt = 0.015f;

    // ==========================================
    // INTERNAL STATE
    // ==========================================

    private FVRFireArm _cachedFireArm;
    /// <summary>
    /// Kept beside _cachedFireArm so RefreshFireArmReference notices both a change of firearm and a
    /// switch between mounted and unmounted.
    /// </summary>
    private bool _wasMounted = false;

    private int _currentModeIndex = 0;
    private int _activePageIndex = 0; // 0 = Solution Display, 1 = Info Display
    private int _screenOrientation = 0; // 0=Up, 1=Left, 2=Down, 3=Right
    /// <summary>
    /// _isSleeping gates Update's scanning, sensor reads and redraw. _inactivityTimer counts up
    /// only while awake and while SleepTimeoutSeconds is positive.
    /// </summary>
    private bool _isSleeping = false;
    private float _inactivityTimer = 0f;

    // Range measurement runtime state
    private float _scanTimer = 0f;
    /// <summary>
    /// _isMomentaryScanning lasts from a MomentaryRangeScan hold start until its release.
    /// _isContinuousScanToggled lasts until toggled again or until any SetModeIndex call clears it.
    /// Either one makes Update scan whatever the mode's RangefinderBehavior.
    /// </summary>
    private bool _isMomentaryScanning = false;
    private bool _isContinuousScanToggled = false;
    /// <summary>
    /// _hasRangeSolution stays true from the first raycast until a mode with RangefinderBehavior
    /// Off is selected. _lastRangeMeters holds the averaged or single distance, and _lastHitInf
    /// marks a miss recorded at MaxRangeMeters.
    /// </summary>
    private bool _hasRangeSolution = false;
    private float _lastRangeMeters = 0f;
    private bool _lastHitInf = false;
    /// <summary>
    /// The world hit point, or for a miss the point MaxRangeMeters along the aperture's forward.
    /// Only the coordinate lines of the display read it.
    /// </summary>
    private Vector3 _lastHitPoint = Vector3.zero;
    /// <summary>
    /// Circular buffer of up to RollingAverageSamples distances. _curDistSampleIdx is the next slot
    /// to overwrite once the buffer is full.
    /// </summary>
    private List<float> _distanceSamples = new List<float>();
    private int _curDistSampleIdx = 0;

    // Heading, cant, and pitch runtime state
    private float _lastPitchDeg = 0f;
    private float _lastCantDeg = 0f;
    private float _lastHeadingDeg = 0f;
    /// <summary>
    /// Starts at N and keeps its previous value while the aperture points straight up or down,
    /// where no heading can be computed.
    /// </summary>
    private string _lastCardinal = "N";

    // Solver cache & telemetry
    private float _lastBallisticHold = 0f;
    /// <summary>
    /// Solver outputs: the hold in the active unit (MIL or MOA, positive meaning hold up), whether
    /// it is valid, the transonic distance in meters and whether it was found.
    /// </summary>
    private bool _lastHasBallistic = false;
    private float _lastTsrMeters = 0f;
    private bool _lastHasTsr = false;
    private string _lastWeaponLabel = "NO WPN";
    private string _lastAmmoLabel = "---";

    /// <summary>
    /// Inputs of the last solve; UpdateBallisticSolutionIfDirty recomputes only when one of them
    /// differs. InvalidateSolverCache resets them to sentinels, and the -999 pitch alone guarantees
    /// the next check counts as changed.
    /// </summary>
    private FVRFireArm _lastSolveFireArm;
    private float _lastSolveRange = -1f;
    private float _lastSolvePitch = -999f;
    private float _lastSolveZero = -1f;
    private int _lastSolveRoundClass = -1;
    private int _lastSolveGravityMode = -1;
    private bool _lastSolveUseMil = false;
    private LrfZeroSource _lastSolveZeroSource = LrfZeroSource.ConfiguredZeroRange;

    // Controller input debounce state
    private bool _prevInputAx = false;
    private bool _prevInputBy = false;

    /// <summary>
    /// Stays -1 until Start or a sync records the laser's real index, which keeps
    /// CheckExternalLaserSettingsChange from reacting before then.
    /// </summary>
    private int _lastKnownLaserSettingsIndex = -1;

    // ==========================================
    // LIFECYCLE
    // ==========================================

    private void Awake()
    {
        // Auto-cache references
        if (Attachment == null && LaserAttachment != null)
            Attachment = LaserAttachment.Attachment;

        // If the laser did not supply an attachment, search this object and its parents.
        if (Attachment == null)
            Attachment = GetComponentInParent<FVRFireArmAttachment>();

        // Inactive children are searched too, so a laser on a disabled child is still found.
        if (LaserAttachment == null)
            LaserAttachment = GetComponentInChildren<LaserLightAttachment>(true);

        if (RangeAperture == null)
            RangeAperture = transform;

        // Strip conflicting legacy rangefinder scripts
        if (LegacyRangefinderToDisable != null)
        {
            LegacyRangefinderToDisable.enabled = false;
            if (EnableDebugLogging) Debug.Log("[AdvanceLaserSightController] Disabled legacy rangefinder script: " + LegacyRangefinderToDisable.GetType().Name);
        }

        // Runs in Awake so Start and any early caller already see a non-empty mode list.
        EnsureDefaultModes();
    }

    private void Start()
    {
        // Orientation and page are set before the mode so that SetModeIndex's redraw fills the
        // right page.
        _screenOrientation = Mathf.Clamp(InitialScreenOrientation, 0, 3);
        ApplyScreenOrientation();

        SetActivePage(Mathf.Clamp(InitialPageIndex, 0, 1));

        if (Modes.Count > 0)
        {
            // playAudio false keeps spawning silent. This call also syncs the laser, and it puts
            // the screen to sleep if the initial mode is the off position.
            SetModeIndex(Mathf.Clamp(InitialModeIndex, 0, Modes.Count - 1), false);
        }

        if (LaserAttachment != null)
        {
            // Re-read after SetModeIndex so tracking starts from the index the laser actually
            // holds, including when the mode left it unchanged with -1.
            _lastKnownLaserSettingsIndex = LaserAttachment.SettingsIndex;
        }

        // One full refresh so the first frame shows live values instead of placeholders.
        RefreshFireArmReference();
        UpdateSensors();
        if (EnableBallisticSolver) UpdateBallisticSolutionIfDirty();
        UpdateOledDisplay();
    }

    private void Update()
    {
        // 1. Refresh firearm reference and ammo tracking
        RefreshFireArmReference();

        // 2. Detect external UI/LaserLightAttachment settings changes
        CheckExternalLaserSettingsChange();

        // 3. Poll H3VR hand controller shortcuts
        UpdateControllerShortcuts();

        // 4. Inactivity & Sleep handling
        if (SleepTimeoutSeconds > 0f && !_isSleeping)
        {
            // Once asleep this block stops counting; only WakeFromSleep and ToggleSleep reset the
            // timer.
            _inactivityTimer += Time.deltaTime;
            if (_inactivityTimer >= SleepTimeoutSeconds)
            {
                SetSleeping(true);
            }
        }

        // 5. Continuous scanning & momentary scanning execution
        LaserModeEntry activeMode = GetActiveMode();
        // Scanning can come from the mode, a held momentary scan or the continuous toggle;
        // sleeping stops all three.
        bool isContinuousMode = (activeMode != null && activeMode.RangefinderBehavior == LrfRangeMode.ContinuousScan);

        if (!_isSleeping && (isContinuousMode || _isMomentaryScanning || _isContinuousScanToggled))
        {
            // The timer is zeroed rather than reduced by the interval, so leftover time is
            // dropped. Setting _scanTimer to 999 elsewhere forces a raycast on the next frame.
            float interval = (ContinuousScanRateHz > 0.1f) ? (1f / ContinuousScanRateHz) : 0.1f;
            _scanTimer += Time.deltaTime;
            if (_scanTimer >= interval)
            {
                _scanTimer = 0f;
                // Non-pulse readings go into the rolling average and play no beep.
                PerformRaycastMeasurement(false); // Continuous update (not a new pulse)
            }
        }

        // 6. Continuous sensor updates & display redraw
        if (!_isSleeping)
        {
            // Sensors are read before solving because the solver compares and uses _lastPitchDeg.
            UpdateSensors();

            if (EnableBallisticSolver)
            {
                UpdateBallisticSolutionIfDirty();
            }

            UpdateOledDisplay();
        }
    }

    // ==========================================
    // PUBLIC API
    // ==========================================

    /// <summary>
    /// Returns the total number of defined switch modes.
    /// </summary>
    public int GetModeCount()
    {
        return (Modes != null) ? Modes.Count : 0;
    }

    /// <summary>
    /// Returns the active zero-indexed mode index.
    /// </summary>
    public int GetCurrentModeIndex()
    {
        return _currentModeIndex;
    }

    /// <summary>
    /// Returns the target knob rotation angle for a specific mode index.
    /// </summary>
    public float GetKnobAngleForMode(int index)
    {
        // Out-of-range indices and a null list return 0 instead of throwing.
        if (Modes == null || index < 0 || index >= Modes.Count) return 0f;
        return Modes[index].KnobAngle;
    }

    /// <summary>
    /// Determines if the attachment unit is physically mounted or held.
    /// </summary>
    public bool IsUnitInteractable(bool forceAlwaysInteractable)
    {
        // True when forced, when OverrideFireArm is held, when the attachment sits on a mount, or
        // when a hand holds the attachment itself. An override that is not held does not count on
        // its own, but the mount check can still succeed.
        if (forceAlwaysInteractable) return true;

        // 1. Check explicit firearm override
        if (OverrideFireArm != null && OverrideFireArm.IsHeld)
        {
            return true;
        }

        // 2. Check attachment mount
        if (Attachment != null)
        {
            if (Attachment.curMount != null)
            {
                return true;
            }

            // Also allow interaction while hand-carried unmounted
            if (Attachment.IsHeld)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks whether a physical button has a double-click action configured.
    /// </summary>
    public bool RoleHasDoubleAction(AdvanceLaserSightKnob.ControlRole role)
    {
        // Only the three button roles have double actions; any other role returns false.
        if (role == AdvanceLaserSightKnob.ControlRole.ButtonLeft) return (LeftButtonDoubleAction != LrfButtonAction.None);
        if (role == AdvanceLaserSightKnob.ControlRole.ButtonMiddle) return (MiddleButtonDoubleAction != LrfButtonAction.None);
        if (role == AdvanceLaserSightKnob.ControlRole.ButtonRight) return (RightButtonDoubleAction != LrfButtonAction.None);
        return false;
    }

    /// <summary>
    /// Instantly selects a specific dial position index.
    /// </summary>
    public void SetModeIndex(int index, bool playAudio)
    {
        // With no modes the call is ignored and _currentModeIndex keeps its value.
        if (Modes == null || Modes.Count == 0) return;

        // Out-of-range requests are clamped; for example, 12 with ten modes selects index 9.
        int clamped = Mathf.Clamp(index, 0, Modes.Count - 1);
        _currentModeIndex = clamped;

        // Disable manual continuous scanning toggle when explicitly dialing modes
        _isContinuousScanToggled = false;

        // The toggled scan was cleared just above, so from here only the new mode decides
        // automatic scanning.
        LaserModeEntry entry = Modes[_currentModeIndex];

        // Sleep Logic: Mode OFF disables LRF and turns laser off (screen goes to sleep)
        if (entry.RangefinderBehavior == LrfRangeMode.Off && entry.LaserSettingIndex == 0)
        {
            // Selecting the off position sleeps the screen at once, whatever the timer says. Every
            // other mode wakes the screen and restarts the countdown.
            SetSleeping(true);
        }
        else
        {
            WakeFromSleep();
        }

        // Sync LaserLightAttachment.SettingsIndex
        if (entry.LaserSettingIndex >= 0)
        {
            // Negative indices leave the laser untouched. Otherwise the laser is set and
            // _lastKnownLaserSettingsIndex follows, so Update does not mistake this for an
            // external change.
            SyncLaserSettingsIndex(entry.LaserSettingIndex);
        }

        // Clear distance buffer on non-continuous LRF transitions
        if (entry.RangefinderBehavior == LrfRangeMode.Off)
        {
            // Off drops the reading so page 1 shows "---". SinglePulse keeps both the previous
            // reading and the buffer.
            _hasRangeSolution = false;
            _lastHitInf = false;
            _distanceSamples.Clear();
            _curDistSampleIdx = 0;
        }
        else if (entry.RangefinderBehavior == LrfRangeMode.ContinuousScan)
        {
            _scanTimer = 999f; // Trigger scan immediately
            // Emptying the buffer keeps distances from the previous mode out of the new average.
            _distanceSamples.Clear();
            _curDistSampleIdx = 0;
        }

        if (playAudio && AudEvent_ModeChange != null)
        {
            SM.PlayGenericSound(AudEvent_ModeChange, transform.position);
        }

        if (EnableDebugLogging) Debug.Log($"[AdvanceLaserSightController] Mode set to {_currentModeIndex} ({entry.ModeName}), LaserSettingIndex={entry.LaserSettingIndex}, RangeMode={entry.RangefinderBehavior}");
        // Redraws even while asleep, so the texts are current when the canvas is shown again.
        UpdateOledDisplay();
    }

    /// <summary>
    /// Offsets the mode index by a delta, optionally clamping or wrapping.
    /// </summary>
    public void OffsetMode(int delta, bool clamp, bool playAudio)
    {
        if (Modes == null || Modes.Count == 0) return;

        int count = Modes.Count;
        int nextIndex = _currentModeIndex + delta;

        // With clamp, a step past either end does nothing. Without it the index wraps: with ten
        // modes, index 0 and delta -1 gives -1 % 10 = -1, corrected to 9.
        if (clamp)
        {
            if (nextIndex < 0 || nextIndex >= count)
            {
                return; // Already at limit
            }
        }
        else
        {
            nextIndex = nextIndex % count;
            if (nextIndex < 0) nextIndex += count;
        }

        SetModeIndex(nextIndex, playAudio);
    }

    // ==========================================
    // PHYSICAL ACTION ENTRY POINTS (CALLED BY KNOBS/BUTTONS)
    // ==========================================

    /// <summary>
    /// Executes the configured Left/Middle/Right short click action.
    /// </summary>
    public void NotifyPhysicalButtonShort(AdvanceLaserSightKnob.ControlRole role)
    {
        // Any button gesture wakes the screen and restarts the sleep countdown before the action
        // runs, except in the off position, where WakeFromSleep does nothing, and for ToggleSleep,
        // which wakes or sleeps the screen itself.
        LrfButtonAction action = GetButtonAction(role, 0);
        if (action != LrfButtonAction.ToggleSleep) WakeFromSleep(); // Interaction wakes up sleeping OLED
        if (EnableDebugLogging) Debug.Log($"[AdvanceLaserSightController] Button {role} Short -> {action}");
        ExecuteAction(action, true);
    }

    /// <summary>
    /// Executes the configured Left/Middle/Right double click action.
    /// </summary>
    public void NotifyPhysicalButtonDouble(AdvanceLaserSightKnob.ControlRole role)
    {
        LrfButtonAction action = GetButtonAction(role, 1);
        if (action != LrfButtonAction.ToggleSleep) WakeFromSleep(); // Interaction wakes up sleeping OLED
        if (EnableDebugLogging) Debug.Log($"[AdvanceLaserSightController] Button {role} Double -> {action}");
        ExecuteAction(action, true);
    }

    /// <summary>
    /// Executes the configured Left/Middle/Right hold start action.
    /// </summary>
    public void NotifyPhysicalButtonHoldStart(AdvanceLaserSightKnob.ControlRole role)
    {
        // Hold start runs the hold binding with isStart true. MomentaryRangeScan starts scanning,
        // MomentaryLaser lights the laser, and any other action behaves as a plain press.
        LrfButtonAction action = GetButtonAction(role, 2);
        if (action != LrfButtonAction.ToggleSleep) WakeFromSleep(); // Interaction wakes up sleeping OLED
        if (EnableDebugLogging) Debug.Log($"[AdvanceLaserSightController] Button {role} HoldStart -> {action}");
        ExecuteAction(action, true);
    }

    /// <summary>
    /// Executes the configured Left/Middle/Right hold release action.
    /// </summary>
    public void NotifyPhysicalButtonHoldEnd(AdvanceLaserSightKnob.ControlRole role)
    {
        // Release looks up the same hold binding. Only the two momentary actions undo anything,
        // and release neither wakes the screen nor plays a click.
        LrfButtonAction action = GetButtonAction(role, 2);

        // Stop momentary actions on release
        if (action == LrfButtonAction.MomentaryRangeScan)
        {
            _isMomentaryScanning = false;
        }
        else if (action == LrfButtonAction.MomentaryLaser)
        {
            SetLaserState(false);
        }

        if (EnableDebugLogging) Debug.Log($"[AdvanceLaserSightController] Button {role} HoldEnd -> {action}");
    }

    /// <summary>
    /// gestureType 0 is short and 1 is double; any other value returns the hold binding. Unknown
    /// roles give None.
    /// </summary>
    private LrfButtonAction GetButtonAction(AdvanceLaserSightKnob.ControlRole role, int gestureType)
    {
        // 0=Short, 1=Double, 2=Hold
        if (role == AdvanceLaserSightKnob.ControlRole.ButtonLeft)
        {
            if (gestureType == 0) return LeftButtonShortAction;
            if (gestureType == 1) return LeftButtonDoubleAction;
            return LeftButtonHoldAction;
        }
        else if (role == AdvanceLaserSightKnob.ControlRole.ButtonMiddle)
        {
            if (gestureType == 0) return MiddleButtonShortAction;
            if (gestureType == 1) return MiddleButtonDoubleAction;
            return MiddleButtonHoldAction;
        }
        else if (role == AdvanceLaserSightKnob.ControlRole.ButtonRight)
        {
            if (gestureType == 0) return RightButtonShortAction;
            if (gestureType == 1) return RightButtonDoubleAction;
            return RightButtonHoldAction;
        }

        return LrfButtonAction.None;
    }

    // ==========================================
    // LASER LIGHT ATTACHMENT SYNCING
    // ==========================================

    public void ExecuteAction(LrfButtonAction action, bool isStart)
    {
        // Every action except the mode cycles ends with the button click and a redraw, even when
        // it changed nothing, such as ToggleLaser without a laser.
        if (action == LrfButtonAction.None) return;

        if (action == LrfButtonAction.RangePulse)
        {
            // A pulse replaces the buffer with one reading and beeps.
            PerformRaycastMeasurement(true);
        }
        else if (action == LrfButtonAction.MomentaryRangeScan)
        {
            // The pulse happens immediately. The 999 timer also makes Update raycast on the next
            // frame, and later readings are averaged while the button stays held.
            _isMomentaryScanning = isStart;
            if (isStart)
            {
                _scanTimer = 999f;
                PerformRaycastMeasurement(true);
            }
        }
        else if (action == LrfButtonAction.ToggleContinuousScan)
        {
            // Turning the toggle on starts a fresh average; turning it off keeps the last reading
            // on screen.
            _isContinuousScanToggled = !_isContinuousScanToggled;
            if (_isContinuousScanToggled)
            {
                _scanTimer = 999f;
                _distanceSamples.Clear();
                _curDistSampleIdx = 0;
            }
        }
        else if (action == LrfButtonAction.LaserLatchOn)
        {
            SetLaserState(true);
        }
        else if (action == LrfButtonAction.LaserOff)
        {
            SetLaserState(false);
        }
        else if (action == LrfButtonAction.ToggleLaser)
        {
            if (LaserAttachment != null)
            {
                // The laser counts as off only at setting 0; any other index makes the toggle turn
                // it off.
                bool currentlyOff = (LaserAttachment.SettingsIndex == 0);
                SetLaserState(currentlyOff);
            }
        }
        else if (action == LrfButtonAction.MomentaryLaser)
        {
            SetLaserState(isStart);
        }
        else if (action == LrfButtonAction.CycleDisplayPage)
        {
            SetActivePage(_activePageIndex == 0 ? 1 : 0);
        }
        else if (action == LrfButtonAction.CycleUnitsDistance)
        {
            // Distance units affect only formatting; the solver works in meters, so the cache is
            // left alone.
            UseYards = !UseYards;
        }
        else if (action == LrfButtonAction.CycleUnitsBallistic)
        {
            UseMilInsteadOfMoa = !UseMilInsteadOfMoa;
            // Forces the hold to be recomputed in the new unit on the next Update.
            InvalidateSolverCache();
        }
        else if (action == LrfButtonAction.RotateScreen)
        {
            RotateScreen(1);
        }
        else if (action == LrfButtonAction.CycleZeroDistance)
        {
            if (ZeroDistanceOptionsMeters != null && ZeroDistanceOptionsMeters.Length > 0)
            {
                // Wraps to the first preset after the last; for example, index 3 of four options
                // becomes 0.
                ZeroDistanceIndex = (ZeroDistanceIndex + 1) % ZeroDistanceOptionsMeters.Length;
                InvalidateSolverCache();
            }
        }
        else if (action == LrfButtonAction.CycleModeForward)
        {
            OffsetMode(1, false, true);
            return; // SetModeIndex handles clicks
        }
        else if (action == LrfButtonAction.CycleModeBackward)
        {
            OffsetMode(-1, false, true);
            return; // SetModeIndex handles clicks
        }
        else if (action == LrfButtonAction.ToggleSleep)
        {
            // Calls SetSleeping directly, so this path skips the off-position check in
            // WakeFromSleep. The countdown restarts, so a screen woken from its timeout stays awake.
            _inactivityTimer = 0f;
            SetSleeping(!_isSleeping);
        }

        if (AudEvent_ButtonClick != null)
        {
            SM.PlayGenericSound(AudEvent_ButtonClick, transform.position);
        }

        UpdateOledDisplay();
    }

    private void SyncLaserSettingsIndex(int targetIndex)
    {
        // Does nothing without a laser or with an empty Settings list, and then
        // _lastKnownLaserSettingsIndex is left unchanged.
        if (LaserAttachment == null || LaserAttachment.Settings == null || LaserAttachment.Settings.Count == 0) return;

        // Clamped to the settings list; for example, a mode asking for 6 on a laser with four
        // settings gets 3.
        int clamped = Mathf.Clamp(targetIndex, 0, LaserAttachment.Settings.Count - 1);
        LaserAttachment.SettingsIndex = clamped;
        // UpdateParams follows the index change so the laser's parameters match the new setting.
        LaserAttachment.UpdateParams();

        // Update HUD UI if open
        if (LaserAttachment.UI != null)
        {
            LaserAttachment.UI.RedrawUI();
        }

        // Recording the applied index here is what lets CheckExternalLaserSettingsChange tell its
        // own changes from ones made elsewhere.
        _lastKnownLaserSettingsIndex = clamped;
    }

    private void CheckExternalLaserSettingsChange()
    {
        if (LaserAttachment == null) return;

        int currentIdx = LaserAttachment.SettingsIndex;
        // Once tracking has started, any difference counts as external, because internal changes
        // update the tracked value first.
        if (_lastKnownLaserSettingsIndex != -1 && currentIdx != _lastKnownLaserSettingsIndex)
        {
            _lastKnownLaserSettingsIndex = currentIdx;

            // Maps external UI change back to matching AdvanceLaserSightController mode index
            int matchingModeIndex = FindModeIndexForLaserSetting(currentIdx);
            // Only the mode index changes, not through SetModeIndex, so the laser is not resynced,
            // the scan buffers are kept and no mode sound plays. If no mode uses that setting, the
            // mode stays as it is, but the new index is still recorded.
            if (matchingModeIndex >= 0 && matchingModeIndex != _currentModeIndex)
            {
                _currentModeIndex = matchingModeIndex;
                // This wake is refused when the matched mode is the off position.
                WakeFromSleep();
                UpdateOledDisplay();

                if (EnableDebugLogging) Debug.Log($"[AdvanceLaserSightController] External UI change detected. SettingIndex={currentIdx} -> ModeIndex={matchingModeIndex}");
            }
        }
    }

    /// <summary>
    /// Returns the first match. With the default list, laser setting 0 maps to PRG, ahead of RNG
    /// and OFF.
    /// </summary>
    private int FindModeIndexForLaserSetting(int laserSettingIdx)
    {
        if (Modes == null) return -1;
        for (int i = 0; i < Modes.Count; i++)
        {
            if (Modes[i] != null && Modes[i].LaserSettingIndex == laserSettingIdx)
            {
                return i;
            }
        }
        return -1;
    }

    /// <summary>
    /// Turning on prefers the active mode's laser setting and otherwise uses
    /// QuickLaserSettingIndex; for example, in RNG (setting 0) it lights setting 1 with the
    /// defaults.
    /// </summary>
    private void SetLaserState(bool enableLaser)
    {
        if (!enableLaser)
        {
            SyncLaserSettingsIndex(0);
        }
        else
        {
            LaserModeEntry activeMode = GetActiveMode();
            int targetIdx = (activeMode != null && activeMode.LaserSettingIndex > 0) ? activeMode.LaserSettingIndex : QuickLaserSettingIndex;
            SyncLaserSettingsIndex(targetIdx);
        }
    }

    // ==========================================
    // OLED SCREEN MANAGEMENT
    // ==========================================

    public void SetActivePage(int pageIndex)
    {
        _activePageIndex = (pageIndex == 1) ? 1 : 0;

        if (Page1_SolutionObject != null) Page1_SolutionObject.SetActive(_activePageIndex == 0);
        if (Page2_InfoObject != null) Page2_InfoObject.SetActive(_activePageIndex == 1);

        UpdateOledDisplay();
    }

    public void RotateScreen(int step)
    {
        // Wraps in both directions: step -1 from 0 gives -1 % 4 = -1, corrected to 3.
        _screenOrientation = (_screenOrientation + step) % 4;
        if (_screenOrientation < 0) _screenOrientation += 4;
        ApplyScreenOrientation();
    }

    private void ApplyScreenOrientation()
    {
        // Without a ScreenRoot the orientation is still tracked, but nothing rotates.
        if (ScreenRoot == null) return;

        float angle = 0f;
        if (_screenOrientation == 1) angle = 90f;      // Left
        else if (_screenOrientation == 2) angle = 180f; // Down
        else if (_screenOrientation == 3) angle = -90f; // Right

        ScreenRoot.localEulerAngles = new Vector3(0f, 0f, angle);
    }

    private void WakeFromSleep()
    {
        LaserModeEntry activeMode = GetActiveMode();
        // The same off-position test as in SetModeIndex; in that position the screen stays dark
        // and the timer is not reset.
        bool isModeOff = (activeMode != null && activeMode.RangefinderBehavior == LrfRangeMode.Off && activeMode.LaserSettingIndex == 0);

        if (isModeOff)
        {
            return; // Stay asleep in Mode OFF
        }

        _inactivityTimer = 0f;
        if (_isSleeping)
        {
            SetSleeping(false);
        }
    }

    private void SetSleeping(bool sleep)
    {
        // Sets only the flag and the canvas. It does not touch the laser or end a held momentary
        // scan, though Update ignores all scanning while asleep.
        _isSleeping = sleep;

        if (ScreenCanvasObject != null)
        {
            ScreenCanvasObject.SetActive(!sleep);
        }

        if (EnableDebugLogging) Debug.Log("[AdvanceLaserSightController] Screen sleep state: " + sleep);
    }

    // ==========================================
    // SETUP HELPERS
    // ==========================================

    private void EnsureDefaultModes()
    {
        // Fills the list only when it is null or empty, so entries set in the inspector are never
        // replaced.
        if (Modes != null && Modes.Count > 0) return;

        Modes = new List<LaserModeEntry>();

        // Default dial layout:
        // DH (-135), IH (-105), AH (-75), DL (-45), AL (-15), PRG (15), RNG (45), OFF (75), VL (105), VH (135)

        LaserModeEntry dh = new LaserModeEntry
        {
            ModeName = "DH",
            KnobAngle = -135f,
            LaserSettingIndex = 6,
            RangefinderBehavior = LrfRangeMode.ContinuousScan,
            AllowBallisticSolver = true
        };
        // Indices above the laser's last setting are clamped by SyncLaserSettingsIndex, so on a
        // laser with fewer settings several positions can land on the same setting.
        Modes.Add(dh);

        LaserModeEntry ih = new LaserModeEntry
        {
            ModeName = "IH",
            KnobAngle = -105f,
            LaserSettingIndex = 7,
            RangefinderBehavior = LrfRangeMode.ContinuousScan,
            AllowBallisticSolver = true
        };
        Modes.Add(ih);

        LaserModeEntry ah = new LaserModeEntry
        {
            ModeName = "AH",
            KnobAngle = -75f,
            LaserSettingIndex = 4,
            RangefinderBehavior = LrfRangeMode.ContinuousScan,
            AllowBallisticSolver = true
        };
        Modes.Add(ah);

        LaserModeEntry dl = new LaserModeEntry
        {
            ModeName = "DL",
            KnobAngle = -45f,
            LaserSettingIndex = 5,
            RangefinderBehavior = LrfRangeMode.SinglePulse,
            AllowBallisticSolver = true
        };
        Modes.Add(dl);

        LaserModeEntry al = new LaserModeEntry
        {
            ModeName = "AL",
            KnobAngle = -15f,
            LaserSettingIndex = 3,
            RangefinderBehavior = LrfRangeMode.SinglePulse,
            AllowBallisticSolver = true
        };
        Modes.Add(al);

        // PRG and RNG range with the laser off. Only OFF pairs range Off with setting 0, so it is
        // the one default position that sleeps the screen.
        LaserModeEntry prg = new LaserModeEntry
        {
            ModeName = "PRG",
            KnobAngle = 15f,
            LaserSettingIndex = 0, // Off
            RangefinderBehavior = LrfRangeMode.SinglePulse,
            AllowBallisticSolver = true
        };
        Modes.Add(prg);

        LaserModeEntry rng = new LaserModeEntry
        {
            ModeName = "RNG",
            KnobAngle = 45f,
            LaserSettingIndex = 0, // Off
            RangefinderBehavior = LrfRangeMode.ContinuousScan,
            AllowBallisticSolver = true
        };
        Modes.Add(rng);

        LaserModeEntry off = new LaserModeEntry
        {
            ModeName = "OFF",
            KnobAngle = 75f,
            LaserSettingIndex = 0, // Off
            RangefinderBehavior = LrfRangeMode.Off,
            AllowBallisticSolver = false
        };
        Modes.Add(off);

        LaserModeEntry vl = new LaserModeEntry
        {
            ModeName = "VL",
            KnobAngle = 105f,
            LaserSettingIndex = 1,
            RangefinderBehavior = LrfRangeMode.SinglePulse,
            AllowBallisticSolver = true
        };
        Modes.Add(vl);

        LaserModeEntry vh = new LaserModeEntry
        {
            ModeName = "VH",
            KnobAngle = 135f,
            LaserSettingIndex = 2,
            RangefinderBehavior = LrfRangeMode.ContinuousScan,
            AllowBallisticSolver = true
        };
        Modes.Add(vh);
    }

    private LaserModeEntry GetActiveMode()
    {
        // Returns null for an empty list or an out-of-range index; callers treat null as no mode,
        // for example "-" on the screen.
        if (Modes == null || _currentModeIndex < 0 || _currentModeIndex >= Modes.Count) return null;
        return Modes[_currentModeIndex];
    }

    // ==========================================
    // FIREARM TRACKING & CACHING
    // ==========================================

    private FVRFireArm ResolveMountedFireArm()
    {
        // The override is returned even when it is unmounted and not held.
        if (OverrideFireArm != null)
        {
            return OverrideFireArm;
        }

        if (Attachment != null && Attachment.curMount != null)
        {
            // Tries the mount's direct parent first, then the attachment's root object when that
            // parent is not a firearm.
            if (Attachment.curMount.Parent is FVRFireArm)
            {
                return (FVRFireArm)Attachment.curMount.Parent;
            }

            FVRPhysicalObject root = Attachment.GetRootObject();
            if (root is FVRFireArm)
            {
                return (FVRFireArm)root;
            }
        }

        return null;
    }

    private void RefreshFireArmReference()
    {
        FVRFireArm resolved = ResolveMountedFireArm();
        bool isMountedNow = (resolved != null);

        // Labels are rebuilt here only when the firearm or the mounted state changes. A new round
        // in the same firearm is picked up by the solver's round-class check instead.
        if (resolved != _cachedFireArm || isMountedNow != _wasMounted)
        {
            _cachedFireArm = resolved;
            _wasMounted = isMountedNow;

            InvalidateSolverCache();
            UpdateWeaponAndAmmoLabels(_cachedFireArm, FindFirstLiveChamber(_cachedFireArm));

            if (EnableDebugLogging) Debug.Log("[AdvanceLaserSightController] Firearm reference updated: " + _lastWeaponLabel + " / " + _lastAmmoLabel);
        }
    }

    private void UpdateWeaponAndAmmoLabels(FVRFireArm fa, FVRFireArmChamber liveChamber)
    {
        // With no firearm the labels reset to placeholders.
        if (fa == null)
        {
            _lastWeaponLabel = "NO WPN";
            _lastAmmoLabel = "---";
            return;
        }

        // 1. Firearm DisplayName
        string weaponName = string.Empty;
        if (fa.ObjectWrapper != null && !string.IsNullOrEmpty(fa.ObjectWrapper.DisplayName))
        {
            weaponName = fa.ObjectWrapper.DisplayName;
        }
        else
        {
            // Without a display name the GameObject name is used, cut at "(Clone)"; for example,
            // "Rifle(Clone)" becomes "Rifle".
            weaponName = fa.name;
            int cloneIdx = weaponName.IndexOf("(Clone)");
            if (cloneIdx >= 0) weaponName = weaponName.Substring(0, cloneIdx);
        }
        _lastWeaponLabel = weaponName.Trim();

        // 2. Ammunition RoundType & RoundClass from loaded chamber
        string roundTypeName = fa.RoundType.ToString();
        string roundClassName = string.Empty;

        // The caliber falls back to the RoundType enum name. A class name is added only when a
        // live round is chambered, so an empty gun shows the caliber alone.
        if (AM.SRoundDisplayDataDic != null && AM.SRoundDisplayDataDic.ContainsKey(fa.RoundType))
        {
            FVRFireArmRoundDisplayData dispData = AM.SRoundDisplayDataDic[fa.RoundType];
            if (dispData != null)
            {
                if (!string.IsNullOrEmpty(dispData.DisplayName))
                {
                    roundTypeName = dispData.DisplayName;
                }

                if (liveChamber != null && liveChamber.GetRound() != null)
                {
                    // Uses the display class name for the chambered round's class, or the enum
                    // name when no display class has one.
                    FVRFireArmRoundDisplayData.DisplayDataClass classData = dispData.GetDisplayClass(liveChamber.GetRound().RoundClass);
                    if (classData != null && !string.IsNullOrEmpty(classData.Name))
                    {
                        roundClassName = classData.Name;
                    }
                    else
                    {
                        roundClassName = liveChamber.GetRound().RoundClass.ToString();
                    }
                }
            }
        }

        _lastAmmoLabel = !string.IsNullOrEmpty(roundClassName) ? (roundTypeName + " " + roundClassName) : roundTypeName;
    }

    // ==========================================
    // CONTROLLER SHORTCUTS
    // ==========================================

    private void UpdateControllerShortcuts()
    {
        // Turning shortcuts off also clears the edge state, so re-enabling them does not register
        // a stale press.
        if (!EnableControllerShortcuts)
        {
            _prevInputAx = false;
            _prevInputBy = false;
            return;
        }

        FVRViveHand foundHand = null;

        // The attachment's own hand wins; the laser's hand is checked only when the attachment is
        // not held.
        if (Attachment != null && Attachment.IsHeld && Attachment.m_hand != null)
        {
            foundHand = Attachment.m_hand;
        }
        else if (LaserAttachment != null && LaserAttachment.IsHeld && LaserAttachment.m_hand != null)
        {
            foundHand = LaserAttachment.m_hand;
        }

        if (foundHand == null)
        {
            _prevInputAx = false;
            _prevInputBy = false;
            return;
        }

        // A) Streamlined mode: AX -> Right short action, BY -> Middle short action
        if (foundHand.IsInStreamlinedMode)
        {
            bool axDown = foundHand.Input.AXButtonDown;
            bool byDown = foundHand.Input.BYButtonDown;

            // Fires on the rising edge only, so holding AX runs the action once.
            if (axDown && !_prevInputAx)
            {
                ExecuteAction(RightButtonShortAction, true);
            }
            if (byDown && !_prevInputBy)
            {
                ExecuteAction(MiddleButtonShortAction, true);
            }

            _prevInputAx = axDown;
            _prevInputBy = byDown;
        }
        else
        {
            // B) Standard mode: Touchpad gestures over sectors
            // Up: Right short action, Down: Middle short action, Left/Right: rotate screen
            if (foundHand.Input.TouchpadDown && foundHand.Input.TouchpadAxes.magnitude > 0.25f)
            {
                // Presses closer to the centre than 0.25 are ignored, and the rest fall into four
                // 90 degree sectors. Left rotates forward, right rotates back, up runs the right
                // button's short action and down the middle button's. A press exactly on a
                // diagonal matches no sector.
                if (Vector2.Angle(foundHand.Input.TouchpadAxes, Vector2.left) < 45f)
                {
                    RotateScreen(1);
                }
                else if (Vector2.Angle(foundHand.Input.TouchpadAxes, Vector2.right) < 45f)
                {
                    RotateScreen(-1);
                }
                else if (Vector2.Angle(foundHand.Input.TouchpadAxes, Vector2.up) < 45f)
                {
                    ExecuteAction(RightButtonShortAction, true);
                }
                else if (Vector2.Angle(foundHand.Input.TouchpadAxes, Vector2.down) < 45f)
                {
                    ExecuteAction(MiddleButtonShortAction, true);
                }
            }
        }
    }

    // ==========================================
    // RANGEFINDING & RAYCASTING
    // ==========================================

    private void PerformRaycastMeasurement(bool isPulse)
    {
        Transform apertureTransform = (RangeAperture != null) ? RangeAperture : transform;

        int mask = RaycastLayerMask.value;
        // Mask 0 is replaced by the game's laser hit mask only if the FXM manager exists.
        if (mask == 0 && UseH3VRLaserMaskIfZero && ManagerSingleton<FXM>.Instance != null)
        {
            mask = ManagerSingleton<FXM>.Instance.LM_LaserHit.value;
        }

        RaycastHit hit;
        float raycastDist;

        // Triggers are ignored, so only solid colliders within MaxRangeMeters return a distance.
        if (Physics.Raycast(apertureTransform.position, apertureTransform.forward, out hit, MaxRangeMeters, mask, QueryTriggerInteraction.Ignore))
        {
            raycastDist = hit.distance;
            _lastHitPoint = hit.point;
            _lastHitInf = false;
        }
        else
        {
            // A miss records MaxRangeMeters and a point that far along the aperture's forward.
            raycastDist = MaxRangeMeters;
            _lastHitPoint = apertureTransform.position + (apertureTransform.forward * MaxRangeMeters);
            _lastHitInf = true;
        }

        // Set for hits and misses alike; misses are told apart by _lastHitInf.
        _hasRangeSolution = true;

        // Rolling buffer averaging for continuous scans
        if (isPulse || !UseRollingDistanceAverage || RollingAverageSamples <= 1)
        {
            // A pulse, disabled averaging or a window of 1 restarts the buffer with this single
            // reading, so later continuous readings average from it.
            _distanceSamples.Clear();
            _distanceSamples.Add(raycastDist);
            _curDistSampleIdx = 0;
            _lastRangeMeters = raycastDist;
        }
        else
        {
            // Fills the buffer up to the window size, then overwrites the oldest slot in turn.
            // Example with 3 samples after a pulse of 100: readings 102 and 104 give an average of
            // 102, and a fourth reading of 110 replaces 100, giving 105.33.
            int maxSamples = Mathf.Max(1, RollingAverageSamples);
            if (_distanceSamples.Count < maxSamples)
            {
                _distanceSamples.Add(raycastDist);
            }
            else
            {
                // Keeps the write index inside the list even if the window size changed since it
                // was last advanced.
                if (_curDistSampleIdx >= _distanceSamples.Count) _curDistSampleIdx = 0;
                _distanceSamples[_curDistSampleIdx] = raycastDist;
                _curDistSampleIdx = (_curDistSampleIdx + 1) % maxSamples;
            }

            // A miss shows MaxRangeMeters outright instead of the average, but that value still
            // enters the buffer and is averaged into later hits.
            if (!_lastHitInf)
            {
                float sum = 0f;
                for (int i = 0; i < _distanceSamples.Count; i++) sum += _distanceSamples[i];
                _lastRangeMeters = sum / _distanceSamples.Count;
            }
            else
            {
                _lastRangeMeters = raycastDist;
            }
        }

        // Play range beep on new pulses
        if (isPulse && AudEvent_RangeBeep != null)
        {
            SM.PlayGenericSound(AudEvent_RangeBeep, transform.position);
        }

        if (EnableDebugLogging)
        {
            if (isPulse) Debug.Log($"[AdvanceLaserSightController] Raycast range: {(_lastHitInf ? "INF" : _lastRangeMeters.ToString("F2") + "m")}");
        }
    }

    // ==========================================
    // SENSORS (COMPASS, PITCH, CANT)
    // ==========================================

    private void UpdateSensors()
    {
        Transform apertureTransform = (RangeAperture != null) ? RangeAperture : transform;
        Vector3 forward = apertureTransform.forward;

        // 1. Compass Heading
        Vector3 flatForward = new Vector3(forward.x, 0f, forward.z);
        // Heading is the clockwise angle from world +Z toward +X in 0..360; for example, forward
        // (1,0,0) gives 90 (E). It is skipped when aiming almost straight up or down.
        if (flatForward.sqrMagnitude > 0.0001f)
        {
            flatForward.Normalize();
            float yaw = Mathf.Atan2(flatForward.x, flatForward.z) * Mathf.Rad2Deg;
            if (yaw < 0f) yaw += 360f;
            _lastHeadingDeg = yaw;
            _lastCardinal = GetCardinalDirection(yaw);
        }

        // 2. Pitch Incline
        float horizontalDist = Mathf.Sqrt(forward.x * forward.x + forward.z * forward.z);
        // Pitch is the angle of forward above the horizontal plane, positive upward, from -90 to
        // 90.
        _lastPitchDeg = Mathf.Atan2(forward.y, horizontalDist) * Mathf.Rad2Deg;

        // 3. Cant Angle
        Vector3 levelRight = Vector3.Cross(Vector3.up, forward);
        // Cant is the roll of the aperture's right axis about forward, measured against a level
        // right (world up crossed with forward) and the matching level up. It is 0 when level and
        // positive when the right side is raised; near-vertical aim keeps the previous cant.
        if (levelRight.sqrMagnitude > 0.0001f)
        {
            levelRight.Normalize();
            Vector3 levelUp = Vector3.Cross(forward, levelRight).normalized;

            float cantSin = Vector3.Dot(apertureTransform.right, levelUp);
            float cantCos = Vector3.Dot(apertureTransform.right, levelRight);
            _lastCantDeg = Mathf.Atan2(cantSin, cantCos) * Mathf.Rad2Deg;
        }
    }

    private string GetCardinalDirection(float headingDeg)
    {
        // Rounds to the nearest 45 degree octant, with % 8 folding 360 back to 0. For example, 350
        // / 45 = 7.78 rounds to 8, giving N, and 200 / 45 = 4.44 rounds to 4, giving S.
        int octant = Mathf.RoundToInt(headingDeg / 45f) % 8;
        switch (octant)
        {
            case 0: return "N";
            case 1: return "NE";
            case 2: return "E";
            case 3: return "SE";
            case 4: return "S";
            case 5: return "SW";
            case 6: return "W";
            case 7: return "NW";
        }
        return "NW";
    }

    // ==========================================
    // BALLISTIC ENGINE
    // ==========================================

    private void InvalidateSolverCache()
    {
        // Resets the last-solve keys so the next UpdateBallisticSolutionIfDirty always re-solves;
        // the stored hold value is kept until then. _lastSolveUseMil and _lastSolveZeroSource are
        // not reset, but the pitch sentinel alone forces the solve.
        _lastSolveRange = -1f;
        _lastSolvePitch = -999f;
        _lastSolveZero = -1f;
        _lastSolveFireArm = null;
        _lastSolveRoundClass = -1;
        _lastSolveGravityMode = -1;
        _lastHasTsr = false;
    }

    private void UpdateBallisticSolutionIfDirty()
    {
        LaserModeEntry activeMode = GetActiveMode();
        // A mode without the solver only clears the hold flag; the TSR and the cache keys are left
        // untouched.
        if (activeMode != null && !activeMode.AllowBallisticSolver)
        {
            _lastHasBallistic = false;
            return;
        }

        // With no firearm the labels are reset here as well, next to the reset in
        // RefreshFireArmReference.
        if (_cachedFireArm == null)
        {
            _lastHasBallistic = false;
            _lastHasTsr = false;
            _lastWeaponLabel = "NO WPN";
            _lastAmmoLabel = "---";
            return;
        }

        FVRFireArmChamber liveChamber = FindFirstLiveChamber(_cachedFireArm);

        // -1 stands for no live round, so loading or unloading a chamber changes the key.
        int liveRoundClass = -1;
        if (liveChamber != null && liveChamber.GetRound() != null)
        {
            liveRoundClass = (int)liveChamber.GetRound().RoundClass;
        }

        // Falls back to 100 m when there are no zero options.
        float zeroMeters = 100f;
        int safeZeroIdx;
        if (ZeroDistanceOptionsMeters != null && ZeroDistanceOptionsMeters.Length > 0)
        {
            safeZeroIdx = Mathf.Clamp(ZeroDistanceIndex, 0, ZeroDistanceOptionsMeters.Length - 1);
            zeroMeters = ZeroDistanceOptionsMeters[safeZeroIdx];
        }

        // The gravity setting is part of the key, so changing it in the game options triggers a
        // re-solve.
        int gravityModeInt = (int)GM.Options.SimulationOptions.BallisticGravityMode;
        // -1 marks no usable range (no reading yet, or a miss), which skips the hold but still
        // allows a TSR.
        float solveTargetDist = (_hasRangeSolution && !_lastHitInf) ? _lastRangeMeters : -1f;

        // The 0.25 m and 0.25 degree thresholds keep small jitter from re-running the simulation
        // every frame; for example, a range moving from 150.1 to 150.3 keeps the old hold.
        bool distanceChanged = Mathf.Abs(solveTargetDist - _lastSolveRange) > 0.25f;
        bool pitchChanged = Mathf.Abs(_lastPitchDeg - _lastSolvePitch) > 0.25f;
        bool configChanged = (_cachedFireArm != _lastSolveFireArm ||
                               liveRoundClass != _lastSolveRoundClass ||
                               Mathf.Abs(zeroMeters - _lastSolveZero) > 0.01f ||
                               gravityModeInt != _lastSolveGravityMode ||
                               UseMilInsteadOfMoa != _lastSolveUseMil ||
                               ZeroSource != _lastSolveZeroSource);

        if (!distanceChanged && !pitchChanged && !configChanged) return;

        // Refresh labels immediately on mount/ammo changes so screen tape updates even before solver settles
        if (_cachedFireArm != _lastSolveFireArm || liveRoundClass != _lastSolveRoundClass)
        {
            UpdateWeaponAndAmmoLabels(_cachedFireArm, liveChamber);
        }

        _lastSolveRange = solveTargetDist;
        _lastSolvePitch = _lastPitchDeg;
        _lastSolveZero = zeroMeters;
        _lastSolveFireArm = _cachedFireArm;
        _lastSolveRoundClass = liveRoundClass;
        _lastSolveGravityMode = gravityModeInt;
        _lastSolveUseMil = UseMilInsteadOfMoa;
        _lastSolveZeroSource = ZeroSource;

        // Writes the hold, its validity, the TSR and its validity in one call. The keys are stored
        // first, so a solve that finds no hold is not retried until an input changes.
        _lastBallisticHold = ComputeBallisticAndTsr(_cachedFireArm, liveChamber, solveTargetDist, _lastPitchDeg, zeroMeters, out _lastHasBallistic, out _lastTsrMeters, out _lastHasTsr);
    }

    private FVRFireArmChamber FindFirstLiveChamber(FVRFireArm fa)
    {
        if (fa == null) return null;
        List<FVRFireArmChamber> chambers = fa.GetChambers();
        if (chambers == null) return null;

        for (int i = 0; i < chambers.Count; i++)
        {
            FVRFireArmChamber ch = chambers[i];
            // Returns the first chamber holding an unfired round; spent casings are skipped, so
            // with several chambers the first loaded, unfired one is used.
            if (ch != null && ch.IsFull && !ch.IsSpent && ch.GetRound() != null)
            {
                return ch;
            }
        }
        return null;
    }

    private float GetActiveGravityMagnitude()
    {
        SimulationOptions.GravityMode gravityMode = GM.Options.SimulationOptions.BallisticGravityMode;
        // Gravity magnitude for each game gravity mode; any other mode counts as no gravity.
        if (gravityMode == SimulationOptions.GravityMode.Realistic) return 9.81f;
        if (gravityMode == SimulationOptions.GravityMode.Playful) return 5.0f;
        if (gravityMode == SimulationOptions.GravityMode.OnTheMoon) return 1.622f;
        return 0f; // No gravity
    }

    private float ComputeBallisticAndTsr(FVRFireArm fa, FVRFireArmChamber liveChamber, float targetDist, float pitchDeg, float zeroMeters, out bool validHold, out float tsrMeters, out bool validTsr)
    {
        validHold = false;
        tsrMeters = 0f;
        validTsr = false;

        // These stay zero when neither a chambered projectile nor zeroing data is found, which
        // fails the numerical branch's checks.
        float muzzleVel = 0f;
        float mass = 0f;
        float xDim = 0f;
        float airDragMult = 1f;
        float gravityMult = 1f;

        FVRFireArmRoundDisplayData dispData = null;
        if (AM.SRoundDisplayDataDic != null && AM.SRoundDisplayDataDic.ContainsKey(fa.RoundType))
        {
            dispData = AM.SRoundDisplayDataDic[fa.RoundType];
        }

        Transform muzzle = fa.GetMuzzle();

        // A chambered round's projectile prefab gives the most specific data. Its speed multiplies
        // the base velocity, the chamber's multiplier, the factor AM.GetChamberVelMult derives
        // from the chamber-to-muzzle distance, and the flight multiplier.
        if (liveChamber != null && liveChamber.GetRound() != null && liveChamber.GetRound().BallisticProjectilePrefab != null)
        {
            BallisticProjectile bp = liveChamber.GetRound().BallisticProjectilePrefab.GetComponent<BallisticProjectile>();
            if (bp != null)
            {
                // Without a muzzle transform, the chamber-to-muzzle distance is taken as 0.4 m.
                float velDist = (muzzle != null) ? Vector3.Distance(liveChamber.transform.position, muzzle.position) : 0.4f;
                float chamberVelMult = AM.GetChamberVelMult(liveChamber.RoundType, velDist);

                muzzleVel = bp.MuzzleVelocityBase * liveChamber.ChamberVelocityMultiplier * chamberVelMult * bp.FlightVelocityMultiplier;
                mass = bp.Mass;
                xDim = bp.Dimensions.x;
                airDragMult = bp.AirDragMultiplier;
                gravityMult = bp.GravityMultiplier;
            }
        }
        else if (dispData != null)
        {
            // Without a live round the round type's zeroing values are used, and the drag and
            // gravity multipliers stay at 1.
            muzzleVel = dispData.ZeroingVel;
            mass = dispData.ZeroingMass;
            xDim = dispData.ZeroingXDim;
        }

        float effGrav = GetActiveGravityMagnitude() * gravityMult;

        // Launch relative to Aperture Y
        float launchHeightOverBore = SightHeightOverBoreMeters;
        Transform apertureTransform = (RangeAperture != null) ? RangeAperture : transform;

        // The muzzle's position in aperture space gives the height. A muzzle 0.06 m below the
        // aperture has local y -0.06, so the bore sits 0.06 m under the sight line. Because this
        // uses the aperture's own axes, pitch and cant do not change it.
        if (EstimateSightHeightFromMuzzle && muzzle != null)
        {
            Vector3 localMuzzle = apertureTransform.InverseTransformPoint(muzzle.position);
            launchHeightOverBore = -localMuzzle.y;
        }

        float elevDeg = 0f;

        // The simulation needs a speed above 1 m/s, a mass and a diameter; otherwise the
        // drop-curve fallback is tried.
        if (UseNumericalProjectileSim && muzzleVel > 1f && mass > 0.00001f && xDim > 0.00001f)
        {
            // Transonic Range (TSR) calculation
            tsrMeters = ComputeTransonicRange(muzzleVel, mass, xDim, airDragMult, out validTsr);

            // Ballistic dynamic holdover (BH)
            if (targetDist > 0.1f)
            {
                float launchZeroOffset = 0f;

                if (ZeroSource == LrfZeroSource.MuzzleToLrfAlignment && muzzle != null)
                {
                    // Zero angle from the actual muzzle-to-LRF vertical alignment
                    Vector3 localMuzzleDir = apertureTransform.InverseTransformDirection(muzzle.forward);
                    // The muzzle's forward direction in aperture space gives the vertical angle
                    // between bore and sight line, in radians.
                    launchZeroOffset = Mathf.Atan2(localMuzzleDir.y, localMuzzleDir.z);

                    // Apply fixed drop compensation from the firearm
                    float fixedDrop = fa.GetCombinedFixedDrop(fa.AccuracyClass);
                    // The fixed drop is divided by 60 and converted from degrees to radians before
                    // being subtracted from the launch angle.
                    float fixedDropRad = (fixedDrop / 60f) * Mathf.Deg2Rad;
                    launchZeroOffset -= fixedDropRad;
                }
                else if (zeroMeters > 1f)
                {
                    // Standard zero: angle = atan(-drop_at_zero / zero distance)
                    float dropAtZero = SimulateFlight(muzzleVel, mass, xDim, airDragMult, effGrav, 0f, -launchHeightOverBore, zeroMeters, false, out _, out _);
                    launchZeroOffset = Mathf.Atan2(-dropAtZero, zeroMeters);
                }

                // The slant range is split into horizontal distance and height at the current
                // pitch; for example, 300 m at +10 degrees gives 295.4 m out and 52.1 m up.
                float pitchRad = pitchDeg * Mathf.Deg2Rad;
                float distHoriz = targetDist * Mathf.Cos(pitchRad);
                float heightAtTargetHoriz = targetDist * Mathf.Sin(pitchRad); // Height relative to Aperture Y

                // Below 0.5 m of horizontal distance, such as when aiming nearly vertical, no hold
                // is produced.
                if (distHoriz > 0.5f)
                {
                    // The bullet is launched along the pitch plus the zero angle, and its height
                    // is read where it reaches the target's horizontal distance.
                    float calculatedYAtDistHoriz = SimulateFlight(muzzleVel, mass, xDim, airDragMult, effGrav, pitchRad + launchZeroOffset, -launchHeightOverBore, distHoriz, false, out _, out _);

                    // BH = -((Y_at_horizontal_dist) - height_of_target) / dist
                    float deltaY = calculatedYAtDistHoriz - heightAtTargetHoriz;
                    // Positive when the bullet passes below the target, meaning hold up. For
                    // example, at 300 m level with the bullet 0.9 m low, atan2(0.9, 300) is about
                    // 0.172 degrees, which becomes 3.00 MIL or 10.31 MOA.
                    elevDeg = Mathf.Atan2(-deltaY, targetDist) * Mathf.Rad2Deg;
                    validHold = true;
                }
            }
        }
        else if (targetDist > 0.1f && dispData != null && dispData.BulletDropCurve != null)
        {
            // Fallback to simple tabular bullet drop curve (fixed for high pitch angles by projecting on horizontal plane)
            float pitchRad = pitchDeg * Mathf.Deg2Rad;
            // The curve is sampled at horizontal distance times 0.001, and the zero's drop is
            // scaled linearly with distance. With a 100 m zero and a 200 m target, twice the drop
            // at 100 m is subtracted from the drop at 200 m.
            float distHoriz = targetDist * Mathf.Cos(pitchRad);

            float curveDropAtTarget = dispData.BulletDropCurve.Evaluate(distHoriz * 0.001f);
            float curveDropAtZero = dispData.BulletDropCurve.Evaluate(zeroMeters * 0.001f);

            float deltaToZero = (zeroMeters > 1f) ? (curveDropAtZero * (distHoriz / zeroMeters)) : 0f;
            float relativeDrop = curveDropAtTarget - deltaToZero;

            // The angle uses the slant range, as the numerical branch does.
            elevDeg = Mathf.Atan2(-relativeDrop, targetDist) * Mathf.Rad2Deg;
            validHold = true;
        }

        if (!validHold)
        {
            return 0f;
        }

        // The angle here is in degrees and is converted to the display unit below.
        if (UseMilInsteadOfMoa)
        {
            return elevDeg * 17.453293f; // MIL = degrees * 17.453293
        }
        return elevDeg * 60f; // MOA = degrees * 60
    }

    private float ComputeTransonicRange(float muzzleVel, float mass, float xDim, float airDragMult, out bool validTsr)
    {
        float tsrDist = 0f;
        // Runs with no gravity and a flat launch out to MaxRangeMeters, so only drag slows the
        // bullet and the TSR is a horizontal distance. If the bullet is still above 343 m/s at
        // MaxRangeMeters, or the step cap is reached, validTsr stays false and the screen shows
        // "---".
        SimulateFlight(muzzleVel, mass, xDim, airDragMult, 0f, 0f, 0f, MaxRangeMeters, true, out tsrDist, out validTsr);
        return tsrDist;
    }

    private float SimulateFlight(float muzzleVel, float mass, float xDim, float airDragMult, float effGrav, float launchAngleRad, float startY, float targetX, bool stopAtTransonic, out float tsrDist, out bool foundTsr)
    {
        // The step is clamped to 0.005..0.05 s. With the 800-step cap this bounds simulated flight
        // time between 4 and 40 s, for example 12 s at the default 0.015 s.
        float stepDt = Mathf.Clamp(SolverStepDt, 0.005f, 0.05f);
        // Frontal area takes the projectile's x dimension as its diameter; for example, 0.0057
        // gives about 2.55e-5 m². Air density is 1.225 scaled by airDragMult.
        float crossSectionArea = Mathf.PI * Mathf.Pow(xDim * 0.5f, 2);
        float airDensity = 1.225f * airDragMult;

        float currentX = 0f;
        float currentY = startY;
        // Velocity is split along the launch angle. X is horizontal distance and Y is height
        // relative to the sight line.
        float velX = Mathf.Cos(launchAngleRad) * muzzleVel;
        float velY = Mathf.Sin(launchAngleRad) * muzzleVel;

        tsrDist = 0f;
        foundTsr = false;

        // A round already at or below 343 m/s at the muzzle reports a TSR of 0, marked as found.
        if (stopAtTransonic && muzzleVel <= 343f)
        {
            tsrDist = 0f;
            foundTsr = true;
            return currentY;
        }

        int steps = 0;
        const int maxSteps = 800;

        while (steps < maxSteps)
        {
            float prevX = currentX;
            float prevY = currentY;

            // Gravity is applied to the vertical speed first, then drag scales the whole velocity.
            velY -= effGrav * stepDt;

            float speed = Mathf.Sqrt(velX * velX + velY * velY);
            // Stops when the bullet has almost halted and returns its current height.
            if (speed < 0.1f) break;

            // Speed times this constant is the input to the game's drag coefficient curve AM.BDCC.
            float machNum = speed * 0.00291545f;
            float dragCoef = AM.BDCC.Evaluate(machNum);

            // Quadratic drag deceleration, 0.5 x density x coefficient x area x speed squared /
            // mass. The new speed is clamped so a single step cannot reverse the bullet, and
            // scaling both components by the same factor keeps its direction.
            float dragDecel = (airDensity * 0.5f * dragCoef * crossSectionArea / mass) * speed * speed;
            float newSpeed = Mathf.Clamp(speed - (dragDecel * stepDt), 0f, speed);
            float factor = newSpeed / speed;

            velX *= factor;
            velY *= factor;

            currentX += velX * stepDt;
            currentY += velY * stepDt;

            // The TSR is the horizontal distance at the first step whose speed falls to 343 m/s or
            // below, with no interpolation between steps.
            if (stopAtTransonic && newSpeed <= 343f)
            {
                tsrDist = currentX;
                foundTsr = true;
                return currentY;
            }

            // On crossing the target distance, the height is interpolated linearly between the two
            // steps; for example, prevX 98, currentX 104 and target 100 give a factor of 1/3.
            if (currentX >= targetX)
            {
                float deltaX = currentX - prevX;
                float lerpFactor = (deltaX > 0.00001f) ? ((targetX - prevX) / deltaX) : 1f;
                return Mathf.Lerp(prevY, currentY, lerpFactor);
            }

            steps++;
        }

        // Hitting the step cap returns the last height even though the target distance was never
        // reached.
        return currentY;
    }

    // ==========================================
    // OLED DISPLAY UPDATING
    // ==========================================

    private string FormatDistanceValue(float meters)
    {
        // For example, 150 m in yards is 164.04, shown as "164 Y", and 7.5 m shows as "7.50 M".
        // Rounding can carry over, so 9.999 prints as "10.00".
        float val = UseYards ? (meters * 1.0936133f) : meters;
        string unit = UseYards ? "Y" : "M";

        // 2 decimals under 10, 1 decimal under 100, 0 decimals above
        if (val < 10f)
        {
            return string.Format("{0:F2} {1}", val, unit);
        }
        else if (val < 100f)
        {
            return string.Format("{0:F1} {1}", val, unit);
        }
        else
        {
            return string.Format("{0:F0} {1}", val, unit);
        }
    }

    private void UpdateOledDisplay()
    {
        LaserModeEntry activeMode = GetActiveMode();
        string modeName = (activeMode != null) ? activeMode.ModeName : "-";
        string distUnitStr = UseYards ? "Y" : "M";
        string ballUnitStr = UseMilInsteadOfMoa ? "MIL" : "MOA";

        // Prepare clean, horizontal-only, integer-rounded sensor labels
        int compassDeg = Mathf.RoundToInt(_lastHeadingDeg) % 360;
        // The heading above is rounded before wrapping, so 359.6 shows as 000 rather than 360.
        int pitchDeg = Mathf.RoundToInt(_lastPitchDeg);
        int cantDeg = Mathf.RoundToInt(_lastCantDeg);

        // ==========================================
        // PAGE 1: BALLISTIC SOLUTION DISPLAY
        // ==========================================
        if (_activePageIndex == 0)
        {
            // P1_CompassText (1st row header: compass only): "196 S"
            if (P1_CompassText != null)
            {
                // Zero-padded to three digits; for example, 7 shows as 007.
                P1_CompassText.text = string.Format("{0:000} {1}", compassDeg, _lastCardinal);
            }

            // P1_ModeText (1st row header: mode only): "R"
            if (P1_ModeText != null)
            {
                P1_ModeText.text = modeName;
            }

            // P1_UnitsText (1st row header: units only): "MIL" or "MOA"
            if (P1_UnitsText != null)
            {
                P1_UnitsText.text = ballUnitStr;
            }

            // P1_CantText (1st row header: cant only): "CNT:0"
            if (P1_CantText != null)
            {
                P1_CantText.text = string.Format("CNT:{0}", cantDeg);
            }

            // P1_RangeText (2nd row): "159 Y" / "INF" / "--- Y"
            if (P1_RangeText != null)
            {
                // Range shows "---" in modes with range off or before the first reading; a miss
                // shows INF with no unit.
                if (activeMode == null || activeMode.RangefinderBehavior == LrfRangeMode.Off || !_hasRangeSolution)
                {
                    P1_RangeText.text = "--- " + distUnitStr;
                }
                else if (_lastHitInf)
                {
                    P1_RangeText.text = "INF";
                }
                else
                {
                    P1_RangeText.text = FormatDistanceValue(_lastRangeMeters);
                }
            }

            // P1_ElevationText (2nd row): "E 0.13U"
            if (P1_ElevationText != null)
            {
                // Checked in order: solver off shows nothing, no firearm shows NO WPN, a mode
                // without the solver shows ---, and no valid hold shows E ---.
                if (!EnableBallisticSolver)
                {
                    P1_ElevationText.text = string.Empty;
                }
                else if (_cachedFireArm == null)
                {
                    P1_ElevationText.text = "NO WPN";
                }
                else if (activeMode != null && !activeMode.AllowBallisticSolver)
                {
                    P1_ElevationText.text = "---";
                }
                else if (!_lastHasBallistic)
                {
                    P1_ElevationText.text = "E ---";
                }
                else
                {
                    // The sign picks U or D, and the magnitude is printed with two decimals; for
                    // example, -0.134 becomes E 0.13D.
                    string elevDir = (_lastBallisticHold >= 0f) ? "U" : "D"; // UP/DOWN holdover
                    P1_ElevationText.text = string.Format("E {0:F2}{1}", Mathf.Abs(_lastBallisticHold), elevDir);
                }
            }

            // P1_SecondaryText: Pitch or target coordinates
            if (P1_SecondaryText != null)
            {
                if (ShowCoordinatesInsteadOfZero && _hasRangeSolution && !_lastHitInf)
                {
                    Transform ap = (RangeAperture != null) ? RangeAperture : transform;
                    float relY = _lastHitPoint.y - ap.position.y;
                    // X and Z are world coordinates rounded to whole units, and Y is height
                    // relative to the aperture. The format +0;-0;0 prints an explicit sign except
                    // for zero, so 2.4 shows as +2 and -0.3 as 0.
                    P1_SecondaryText.text = string.Format("X{0:F0} Z{1:F0} Y{2:+0;-0;0}", _lastHitPoint.x, _lastHitPoint.z, relY);
                }
                else
                {
                    P1_SecondaryText.text = string.Format("INC {0:+0;-0;0}", pitchDeg);
                }
            }
        }
        // ==========================================
        // PAGE 2: BALLISTIC SETTING INFORMATION DISPLAY
        // ==========================================
        else
        {
            // P2_PitchText (1st row): "PITCH: -1"
            if (P2_PitchText != null)
            {
                P2_PitchText.text = string.Format("PITCH: {0:+0;-0;0}", pitchDeg);
            }

            // P2_CantText (1st row): "CANT: 0"
            if (P2_CantText != null)
            {
                P2_CantText.text = string.Format("CANT: {0:+0;-0;0}", cantDeg);
            }

            // P2_ModeText (1st row): "R"
            if (P2_ModeText != null)
            {
                P2_ModeText.text = modeName;
            }

            // P2_TsrText (2nd row): "TSR: 659 Y"
            if (P2_TsrText != null)
            {
                // TSR is hidden when the solver is off, when there is no firearm, or when no
                // transonic point was found within MaxRangeMeters.
                if (!EnableBallisticSolver || _cachedFireArm == null || !_lastHasTsr)
                {
                    P2_TsrText.text = "TSR: --- " + distUnitStr;
                }
                else
                {
                    P2_TsrText.text = "TSR: " + FormatDistanceValue(_lastTsrMeters);
                }
            }

            // P2_WeaponText (3rd row): "WEAPON: AR15"
            if (P2_WeaponText != null)
            {
                P2_WeaponText.text = "WEAPON: " + _lastWeaponLabel;
            }

            // P2_AmmoText (4th row): "AMMO: 5.56 FMJ"
            if (P2_AmmoText != null)
            {
                P2_AmmoText.text = "AMMO: " + _lastAmmoLabel;
            }

            // P2_CompassText (5th row): "HDG: 196 S"
            if (P2_CompassText != null)
            {
                P2_CompassText.text = string.Format("HDG: {0:000} {1}", compassDeg, _lastCardinal);
            }

            // P2_ZeroOrCoordsText (6th row): "ZERO: 100 M" or "POS: X,Z dY"
            if (P2_ZeroOrCoordsText != null)
            {
                if (ShowCoordinatesInsteadOfZero && _hasRangeSolution && !_lastHitInf)
                {
                    Transform ap = (RangeAperture != null) ? RangeAperture : transform;
                    float relY = _lastHitPoint.y - ap.position.y;
                    // Same values as page 1's coordinate line, in a different layout.
                    P2_ZeroOrCoordsText.text = string.Format("POS: {0:F0},{1:F0} {2:+0;-0;0}", _lastHitPoint.x, _lastHitPoint.z, relY);
                }
                else if (_cachedFireArm == null)
                {
                    P2_ZeroOrCoordsText.text = "ZERO: NO WPN";
                }
                else
                {
                    // Reads the zero option with the same clamp and 100 m fallback as the solver,
                    // so the page shows the zero actually in use.
                    float activeZero = 100f;
                    if (ZeroDistanceOptionsMeters != null && ZeroDistanceOptionsMeters.Length > 0)
                    {
                        activeZero = ZeroDistanceOptionsMeters[Mathf.Clamp(ZeroDistanceIndex, 0, ZeroDistanceOptionsMeters.Length - 1)];
                    }
                    P2_ZeroOrCoordsText.text = "ZERO: " + FormatDistanceValue(activeZero);
                }
            }
        }
    }
}
