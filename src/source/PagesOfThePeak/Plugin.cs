/*
 * Runs a shared page-collection curse on top of the game's Scoutmaster. Awake binds the
 * configuration, creates the flashlight, prompt and page-world helpers, and applies Harmony
 * patches; Update then drives everything. The master client owns RunState: it seeds pages per
 * segment, validates collection, spawns and steers a tagged Scoutmaster through Watching and Hunt
 * encounters, and publishes the state as a room property and a Photon event. Other clients
 * advertise their build, request syncs and page uses, apply newer snapshots by run and revision,
 * and mirror visuals and contact results. Leaving a room, a climb or a map, or a host change,
 * resets local state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace PagesOfThePeak;

[BepInPlugin(Guid, "Pages of the Peak", Version)]
public sealed class Plugin : BaseUnityPlugin, IOnEventCallback
{
    /// <summary>
    /// Also used as the Harmony ID and as the first instantiation datum of spawned enemies, which
    /// IsOurEnemy compares against.
    /// </summary>
    public const string Guid = "LanlaRa.PagesOfThePeak";
    public const string Version = "0.1.1";
    /// <summary>
    /// Player property holding this client's NetworkBuild; AllModded requires every player to carry
    /// an equal value.
    /// </summary>
    private const string PlayerKey = "QUASADEX.POTP.Version";
    /// <summary>
    /// Player property carrying the latest page request as run|pageId|nonce; the host reads it in
    /// PollPageUseFallbacks as a second route beside the use event.
    /// </summary>
    private const string PlayerUseKey = "QUASADEX.POTP.Use";
    /// <summary>
    /// Room property holding the last published state message, read by clients in
    /// TryApplyRoomSnapshot.
    /// </summary>
    private const string RoomStateKey = "QUASADEX.POTP.State";
    /// <summary>
    /// Compared exactly across players; any difference keeps the host waiting in AllModded.
    /// </summary>
    private const string NetworkBuild = "0.1.1-mpfix5";
    /// <summary>
    /// Every message this plugin sends uses this event code; OnEvent ignores all others.
    /// </summary>
    private const byte EventCode = 179;

    /// <summary>
    /// Set in Awake and cleared in OnDestroy; static helpers and the visual driver reach the plugin
    /// through it.
    /// </summary>
    public static Plugin Instance;

    internal ConfigEntry<int> PageCount;
    internal ConfigEntry<int> HuntAt;
    internal ConfigEntry<float> Bonus;
    internal ConfigEntry<float> StaticStrength;
    internal ConfigEntry<float> WatchDrowsyPerSecond;
    internal ConfigEntry<float> WatchGazeThreshold;
    internal ConfigEntry<float> WatchEffectDistance;
    internal ConfigEntry<float> HuntMaxRunSpeed;
    internal ConfigEntry<float> HuntMaxClimbSpeed;
    internal ConfigEntry<int> HuntSprintAtPages;
    internal ConfigEntry<SlenderContactOutcome> HuntContactOutcome;
    internal ConfigEntry<float> EventCooldownMin;
    internal ConfigEntry<float> EventCooldownMax;
    internal ConfigEntry<float> EventCooldownReductionPerPage;
    internal ConfigEntry<float> EventCooldownFloor;
    internal ConfigEntry<bool> DebugKeys;
    internal ConfigEntry<bool> ShowDebugText;
    internal ConfigEntry<bool> VerboseNetworkLogging;
    internal ConfigEntry<bool> EnableStatic;
    internal ConfigEntry<bool> EnableWatchDrowsy;
    internal ConfigEntry<bool> SuppressDrowsyCameraFX;
    internal ConfigEntry<bool> EnableBuiltInFlashlight;
    internal ConfigEntry<bool> FlashlightStartOn;
    internal ConfigEntry<bool> FlashlightShadows;
    internal ConfigEntry<float> FlashlightIntensity;
    internal ConfigEntry<float> FlashlightRange;
    internal ConfigEntry<float> FlashlightSpotAngle;
    internal ConfigEntry<float> FlashlightInnerSpotAngle;
    internal ConfigEntry<float> FlashlightColorTemperature;
    internal ConfigEntry<float> FlashlightShadowStrength;
    internal ConfigEntry<float> FlashlightShadowBias;
    internal ConfigEntry<float> FlashlightShadowNormalBias;
    internal ConfigEntry<float> FlashlightHorizontalOffset;
    internal ConfigEntry<float> FlashlightVerticalOffset;
    internal ConfigEntry<float> FlashlightForwardOffset;
    internal ConfigEntry<bool> EnableCustomSlender;
    internal ConfigEntry<bool> HideNativeScoutmaster;
    internal ConfigEntry<bool> EnableSlenderAudio;
    internal ConfigEntry<bool> ForceSlenderLitMaterials;
    internal ConfigEntry<bool> DisableSlenderEmission;
    internal ConfigEntry<bool> SlenderAutoLighting;
    internal ConfigEntry<bool> SlenderFlashlightRevealMode;
    internal ConfigEntry<bool> DisableSlenderEnvironmentReflections;
    internal ConfigEntry<float> SlenderVisualScale;
    internal ConfigEntry<float> SlenderVisualYOffset;
    internal ConfigEntry<float> SlenderVisualYaw;
    internal ConfigEntry<float> SlenderAlbedoMultiplier;
    internal ConfigEntry<float> SlenderDarkVisibility;
    internal ConfigEntry<float> SlenderRevealFadeSpeed;
    internal ConfigEntry<float> SlenderFlashlightRevealBoost;
    internal ConfigEntry<float> SlenderHuntAudioVolume;
    internal ConfigEntry<float> SlenderHuntAudioMinDistance;
    internal ConfigEntry<float> SlenderHuntAudioMaxDistance;
    internal ConfigEntry<float> SlenderHuntAudioFadeSeconds;
    internal ConfigEntry<string> ScrollName;
    internal ConfigEntry<bool> EnableCustomPageModels;
    internal ConfigEntry<bool> ShowPageLabel;
    internal ConfigEntry<bool> RandomizePageYaw;
    internal ConfigEntry<bool> ForcePageLitMaterials;
    internal ConfigEntry<bool> DisablePageEmission;
    internal ConfigEntry<bool> DisablePageEnvironmentReflections;
    internal ConfigEntry<bool> PageFlashlightRevealMode;
    internal ConfigEntry<float> CustomPageScale;
    internal ConfigEntry<float> CustomPageVerticalOffset;
    internal ConfigEntry<float> CustomPagePitch;
    internal ConfigEntry<float> CustomPageYaw;
    internal ConfigEntry<float> CustomPageRoll;
    internal ConfigEntry<float> PageDarkVisibility;
    internal ConfigEntry<float> PageFlashlightRevealBoost;
    internal ConfigEntry<float> PageRevealFadeSpeed;
    internal ConfigEntry<float> PagePromptFontSize;
    internal ConfigEntry<float> PageFloatingLabelSize;
    internal ConfigEntry<float> PageFloatingLabelHeight;

    /// <summary>
    /// Shared run state. On the host it is authoritative and gets published; on clients
    /// ApplyStateSnapshot replaces it wholesale.
    /// </summary>
    internal RunState State = new RunState();

    private Harmony harmony;
    private World world;
    private FlashlightController flashlight;
    private DrowsyVisualSuppressor drowsyVisualSuppressor;
    private PagePromptController pagePrompt;
    /// <summary>
    /// Game-time deadline for the host's 5 s segment and seeding check; Begin sets it to 0 so the
    /// first check runs at once.
    /// </summary>
    private float tick;
    private float broadcast;
    /// <summary>
    /// Unscaled-time deadlines that throttle periodic work in Update: sync requests, room polling,
    /// heartbeat logging, map search, roster checks, use fallbacks and the look-at probe.
    /// </summary>
    private float nextRequest;
    private float nextRoomPoll;
    private float nextNetworkHeartbeat;
    /// <summary>
    /// eventAt is when the next encounter may start and eventEnd is when the current one times out;
    /// both use Time.time, unlike the throttles above.
    /// </summary>
    private float eventAt;
    private float eventEnd;
    /// <summary>
    /// Unscaled time before which another F press is ignored, which allows one page attempt per
    /// second.
    /// </summary>
    private float pendingUntil;
    private float nextMapLookup;
    private float nextModRosterCheck;
    private float nextFallbackPoll;
    private float nextPromptProbe;
    /// <summary>
    /// Instance ID of the MapHandler last seen; a different non-zero ID signals a new map.
    /// </summary>
    private int mapId;
    /// <summary>
    /// Master actor number from the previous frame; it starts at 0 so the first frame never counts
    /// as a host change.
    /// </summary>
    private int masterId;
    private MapHandler cachedMap;
    /// <summary>
    /// Last AllModded result, refreshed every 0.5 s on the host instead of scanning the player list
    /// each frame.
    /// </summary>
    private bool cachedAllModded;
    /// <summary>
    /// Incremented per request so repeated requests for the same page still produce distinct
    /// property strings.
    /// </summary>
    private int useNonce;
    /// <summary>
    /// Highest attackSerial already played on this client; each increase in State.attackSerial
    /// plays one attack.
    /// </summary>
    private int lastRemoteAttackSerial;
    /// <summary>
    /// Unscaled time of the last accepted or repeated snapshot; 0 means none yet.
    /// </summary>
    private float lastSnapshot;
    /// <summary>
    /// moveCheck schedules the 3 s stuck check in EnemyUpdate, and attackGrace blocks contact until
    /// its time after a spawn or warp.
    /// </summary>
    private float moveCheck;
    private float attackGrace;
    /// <summary>
    /// Gaze drowsiness accumulated but not yet applied; it is flushed once it reaches 0.01.
    /// </summary>
    private float watchDrowsyPending;
    private Vector3 lastEnemyPosition;
    /// <summary>
    /// Whether the curse runs on this client; Begin sets it on the host, ApplyStateSnapshot on
    /// clients, and ClearLocal resets it.
    /// </summary>
    private bool active;
    /// <summary>
    /// Whether this client has written its build property in the current room; cleared outside a
    /// room so a new room gets it again.
    /// </summary>
    private bool advertised;
    /// <summary>
    /// Set after gaze effects throw; they stay off until StartEvent, EndEvent, EnterSegment or
    /// ClearLocal clears the flag.
    /// </summary>
    private bool watchEffectFaulted;
    /// <summary>
    /// Host-side references to the spawned enemy and its target, used when ViewIDs are 0 or cannot
    /// be resolved.
    /// </summary>
    private Scoutmaster localEnemy;
    private Character localTarget;
    private float lastWatchDot;
    private float nextGazeErrorLog;
    private AssetBundle slenderBundle;
    private GameObject slenderPrefab;
    private float nextSlenderLightingDetection;
    /// <summary>
    /// Result of the last plugin-name scan, refreshed at most every 2 s.
    /// </summary>
    private bool cachedPitchBlackDetected;
    /// <summary>
    /// Null until the first lighting decision; lets the mode be logged only when it changes.
    /// </summary>
    private bool? lastReportedSlenderBlackoutMode;
    /// <summary>
    /// Segment last entered on the host; -1 forces EnterSegment on the first tick after Begin or
    /// ClearLocal.
    /// </summary>
    private int lastSegment = -1;
    private string huntDiagnostic = "";
    /// <summary>
    /// Seeding calls per segment, capped at 120 in SeedPages.
    /// </summary>
    private readonly Dictionary<int, int> attempts = new Dictionary<int, int>();
    /// <summary>
    /// Last request time per sender; sync and use events from the same sender within 0.15 s are
    /// dropped.
    /// </summary>
    private readonly Dictionary<int, float> requests = new Dictionary<int, float>();
    /// <summary>
    /// Last use-request string handled per actor, so the fallback poll processes each request once.
    /// </summary>
    private readonly Dictionary<int, string> lastUseFallback = new Dictionary<int, string>();
    /// <summary>
    /// Targets already caught in this encounter, keyed by ViewID or instance ID.
    /// </summary>
    private readonly HashSet<int> knocked = new HashSet<int>();
    /// <summary>
    /// Actors who already used their knockout under FirstKnockoutThenKill in the current segment.
    /// </summary>
    private readonly HashSet<int> mercyUsedThisSegment = new HashSet<int>();
    private string notice = "Waiting for a climb";
    private string waitingReason = "";
    private string watchGazeReason = "idle";
    private string slenderBundlePath = "";
    /// <summary>
    /// Custom visuals keyed by Scoutmaster instance ID, giving one visual per enemy.
    /// </summary>
    private readonly Dictionary<int, GameObject> slenderVisuals = new Dictionary<int, GameObject>();

    /// <summary>
    /// True only for the master client while in a room; all authoritative work is gated on it.
    /// </summary>
    internal bool Host => PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient;

    internal bool IsCurseActive => active;

    internal static bool Alive(Character c)
    {
        // Accepts only a real, living, conscious player character; bots, Scoutmasters, zombies,
        // ghosts, dead and passed-out characters are rejected. The leading check also rejects
        // destroyed objects.
        return c && c.IsInitialized && !c.isBot && !c.isScoutmaster && !c.isZombie && !c.IsGhost && !c.data.dead && !c.data.passedOut;
    }

    internal void Log(string s)
    {
        Logger.LogInfo(s);
        // Also sets notice, which the overlay shows while the curse is inactive.
        notice = s;
    }

    internal void Trace(string s)
    {
        Logger.LogInfo(s);
    }

    internal void InternalWarn(string s)
    {
        Logger.LogWarning(s);
    }

    private void Awake()
    {
        Instance = this;
        // Each Bind reads or creates a config entry; AcceptableValueRange limits what BepInEx
        // stores, and several of these ranges are clamped again where the values are used.
        PageCount = Config.Bind("Pages", "PagesPerBiome", 24, new ConfigDescription("Pages placed in each mountain biome/segment. Progress and regen reset when the next segment becomes active. Increase this for larger multiplayer lobbies.", new AcceptableValueRange<int>(1, 48)));
        Bonus = Config.Bind("Reward", "RegenPerPage", 0.02f, new ConfigDescription("Additive natural stamina regeneration bonus to the collector for the current biome. Resets on segment transition.", new AcceptableValueRange<float>(0f, 0.1f)));
        HuntAt = Config.Bind("Threat", "HuntsStartAtPages", 3, new ConfigDescription("Shared pages needed to enable hunts.", new AcceptableValueRange<int>(1, 30)));
        HuntMaxRunSpeed = Config.Bind("Hunt", "MaxRunSpeedMultiplier", 2f, new ConfigDescription("Ground chase speed multiplier reached at the biome page maximum. 1.0 = vanilla movement pace.", new AcceptableValueRange<float>(1f, 5f)));
        HuntMaxClimbSpeed = Config.Bind("Hunt", "MaxClimbSpeedMultiplier", 2f, new ConfigDescription("Climbing speed multiplier reached at the biome page maximum.", new AcceptableValueRange<float>(1f, 5f)));
        HuntSprintAtPages = Config.Bind("Hunt", "ForceSprintAtPages", 6, new ConfigDescription("At this many collected pages, Hunt mode holds Scoutmaster sprint while chasing. This is editable independently of PagesPerBiome.", new AcceptableValueRange<int>(1, 48)));
        HuntContactOutcome = Config.Bind("Hunt", "ContactOutcome", SlenderContactOutcome.FirstKnockoutThenKill, "What happens when Slenderman catches a player. KnockoutOnly always passes the player out; AlwaysKill uses PEAK's full death path; FirstKnockoutThenKill gives each player one knockout/mercy per biome, then later catches in that biome are fatal.");
        EventCooldownMin = Config.Bind("Threat", "CooldownMinSeconds", 20f, new ConfigDescription("Lower end of the encounter cooldown at low page counts.", new AcceptableValueRange<float>(5f, 90f)));
        EventCooldownMax = Config.Bind("Threat", "CooldownMaxSeconds", 36f, new ConfigDescription("Upper end of the encounter cooldown at low page counts.", new AcceptableValueRange<float>(8f, 120f)));
        EventCooldownReductionPerPage = Config.Bind("Threat", "CooldownReductionPerPage", 1.25f, new ConfigDescription("Seconds removed from the encounter cooldown for each page after the first.", new AcceptableValueRange<float>(0f, 5f)));
        EventCooldownFloor = Config.Bind("Threat", "CooldownFloorSeconds", 10f, new ConfigDescription("Hard minimum encounter cooldown at high page counts.", new AcceptableValueRange<float>(4f, 60f)));
        EnableCustomSlender = Config.Bind("Slender Model", "EnableCustomModel", true, "Load pagesofthepeak_slender from the BepInEx plugins folder and use it as the visible enemy model.");
        HideNativeScoutmaster = Config.Bind("Slender Model", "HideNativeScoutmaster", true, "Hide the PEAK Scoutmaster renderers after the custom Slender model attaches. Physics and AI remain active.");
        EnableSlenderAudio = Config.Bind("Slender Audio", "EnableHuntAudio", true, "Play the custom Slender prefab audio only during Hunt mode. Audio is fully 3D/spatial and follows Slender, so distance and direction are audible.");
        SlenderHuntAudioVolume = Config.Bind("Slender Audio", "HuntAudioVolume", 0.7f, new ConfigDescription("Master volume for Slender Hunt audio.", new AcceptableValueRange<float>(0f, 1f)));
        SlenderHuntAudioMinDistance = Config.Bind("Slender Audio", "MinDistance", 4f, new ConfigDescription("Distance in metres at which Hunt audio is at full volume.", new AcceptableValueRange<float>(0.5f, 20f)));
        SlenderHuntAudioMaxDistance = Config.Bind("Slender Audio", "MaxDistance", 45f, new ConfigDescription("Distance in metres at which Hunt audio fades to effectively inaudible.", new AcceptableValueRange<float>(5f, 120f)));
        SlenderHuntAudioFadeSeconds = Config.Bind("Slender Audio", "FadeSeconds", 0.35f, new ConfigDescription("Fade-in/fade-out time when Hunt starts or ends.", new AcceptableValueRange<float>(0.02f, 3f)));
        SlenderVisualScale = Config.Bind("Slender Model", "Scale", 1f, new ConfigDescription("Uniform scale of the custom Slender visual.", new AcceptableValueRange<float>(0.2f, 4f)));
        SlenderVisualYOffset = Config.Bind("Slender Model", "VerticalOffset", 0f, new ConfigDescription("Vertical local offset of the custom Slender visual in metres.", new AcceptableValueRange<float>(-3f, 3f)));
        SlenderVisualYaw = Config.Bind("Slender Model", "YawOffset", 0f, new ConfigDescription("Local Y-axis rotation correction for the custom Slender visual.", new AcceptableValueRange<float>(-180f, 180f)));
        ForceSlenderLitMaterials = Config.Bind("Slender Model", "ForceLitMaterials", true, "Force every custom Slender material onto PEAK/URP Lit so blackout/night lighting and the built-in flashlight affect him normally.");
        DisableSlenderEmission = Config.Bind("Slender Model", "DisableMaterialEmission", true, "Strip emission/self-illumination from the custom Slender materials so he cannot glow in darkness.");
        SlenderAlbedoMultiplier = Config.Bind("Slender Model", "AlbedoMultiplier", 1f, new ConfigDescription("Optional overall material darkness multiplier. 1.0 preserves the original colors; lower values darken the model while still allowing lights/flashlight to illuminate it.", new AcceptableValueRange<float>(0.15f, 1f)));
        DisableSlenderEnvironmentReflections = Config.Bind("Slender Model", "DisableEnvironmentReflections", true, "When blackout rendering is active, suppress reflection/light probes and environment specular highlights so Slender cannot glow from ambient sky/probe lighting.");
        SlenderAutoLighting = Config.Bind("Slender Model", "AutoLightingCompatibility", true, "Automatically use normal PEAK lighting for vanilla day/night gameplay and enable the special flashlight-only blackout treatment when a loaded BepInEx plugin is detected as Pitch Black/PitchBlack. Turn OFF to use FlashlightRevealMode manually.");
        SlenderFlashlightRevealMode = Config.Bind("Slender Model", "FlashlightRevealMode", true, "Manual blackout override used only when AutoLightingCompatibility is OFF. ON = flashlight-only blackout treatment; OFF = normal PEAK/URP lighting.");
        SlenderDarkVisibility = Config.Bind("Slender Model", "DarkVisibility", 0.02f, new ConfigDescription("How visible Slender remains when FlashlightRevealMode is enabled but the beam is not on him. 0 = completely black, 0.01 = tiny silhouette.", new AcceptableValueRange<float>(0f, 0.35f)));
        SlenderFlashlightRevealBoost = Config.Bind("Slender Model", "FlashlightRevealBoost", 2f, new ConfigDescription("How quickly the flashlight restores Slender to full material brightness inside the beam.", new AcceptableValueRange<float>(0.25f, 4f)));
        SlenderRevealFadeSpeed = Config.Bind("Slender Model", "RevealFadeSpeed", 10f, new ConfigDescription("How quickly Slender fades between darkness and flashlight-lit appearance.", new AcceptableValueRange<float>(1f, 40f)));
        EnableStatic = Config.Bind("Watching", "EnableStatic", true, "Show the static overlay only while directly looking at Slender during a Watching event. Never applies during a Hunt.");
        StaticStrength = Config.Bind("Watching", "StaticOpacity", 0.12f, new ConfigDescription("Maximum Watching-mode static opacity. Also respects PEAK photosensitivity.", new AcceptableValueRange<float>(0f, 0.3f)));
        EnableWatchDrowsy = Config.Bind("Watching", "EnableDrowsyOnGaze", true, "Fill the normal PEAK Drowsy/Sleepy status while directly staring at Slender during Watching events. Never applies during Hunts.");
        SuppressDrowsyCameraFX = Config.Bind("Watching", "SuppressDrowsyCameraFX", true, "Keep the real PEAK Drowsy meter/status but suppress the vanilla sleepy camera/post-processing effect while Pages of the Peak is active.");
        WatchDrowsyPerSecond = Config.Bind("Watching", "DrowsyPerSecond", 0.08f, new ConfigDescription("Drowsiness added per second of direct Watching-mode eye contact. 0.08 is roughly 8% of the bar per second before PEAK's own reductions.", new AcceptableValueRange<float>(0.01f, 0.25f)));
        WatchGazeThreshold = Config.Bind("Watching", "DirectLookThreshold", 0.93f, new ConfigDescription("How directly the camera must face Slender before Watching gaze effects apply. Higher is stricter.", new AcceptableValueRange<float>(0.75f, 0.995f)));
        WatchEffectDistance = Config.Bind("Watching", "EffectDistance", 45f, new ConfigDescription("Maximum distance in metres for Watching gaze effects.", new AcceptableValueRange<float>(5f, 100f)));
        EnableBuiltInFlashlight = Config.Bind("Flashlight", "EnableBuiltInFlashlight", true, "Enable the built-in camera-centered flashlight. Press L to toggle.");
        FlashlightStartOn = Config.Bind("Flashlight", "StartOn", false, "Start each game session with the built-in flashlight switched on.");
        FlashlightIntensity = Config.Bind("Flashlight", "Intensity", 12f, new ConfigDescription("Flashlight brightness.", new AcceptableValueRange<float>(0.25f, 15f)));
        FlashlightRange = Config.Bind("Flashlight", "Range", 80f, new ConfigDescription("Flashlight beam range in metres.", new AcceptableValueRange<float>(5f, 100f)));
        FlashlightSpotAngle = Config.Bind("Flashlight", "SpotAngle", 90f, new ConfigDescription("Outer flashlight cone angle. Higher = wider beam.", new AcceptableValueRange<float>(15f, 120f)));
        FlashlightInnerSpotAngle = Config.Bind("Flashlight", "InnerSpotAngle", 90f, new ConfigDescription("Bright inner flashlight cone angle.", new AcceptableValueRange<float>(3f, 110f)));
        FlashlightColorTemperature = Config.Bind("Flashlight", "ColorTemperatureKelvin", 5000f, new ConfigDescription("Beam color temperature. Lower = warmer/yellower; higher = cooler/bluer.", new AcceptableValueRange<float>(2500f, 9000f)));
        FlashlightHorizontalOffset = Config.Bind("Flashlight", "HorizontalOffset", 0f, new ConfigDescription("Camera-local horizontal beam origin offset.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
        FlashlightVerticalOffset = Config.Bind("Flashlight", "VerticalOffset", -0.015f, new ConfigDescription("Camera-local vertical beam origin offset.", new AcceptableValueRange<float>(-0.5f, 0.5f)));
        FlashlightForwardOffset = Config.Bind("Flashlight", "ForwardOffset", 0.08f, new ConfigDescription("Camera-local forward beam origin offset.", new AcceptableValueRange<float>(0f, 1f)));
        FlashlightShadows = Config.Bind("Flashlight", "EnableShadows", false, "Use soft realtime shadows for the flashlight. Disable if performance is poor.");
        FlashlightShadowStrength = Config.Bind("Flashlight", "ShadowStrength", 0.72f, new ConfigDescription("Flashlight shadow darkness.", new AcceptableValueRange<float>(0f, 1f)));
        FlashlightShadowBias = Config.Bind("Flashlight", "ShadowBias", 0.05f, new ConfigDescription("Shadow bias. Increase slightly if you see shadow acne.", new AcceptableValueRange<float>(0f, 0.5f)));
        FlashlightShadowNormalBias = Config.Bind("Flashlight", "ShadowNormalBias", 0.4f, new ConfigDescription("Shadow normal bias.", new AcceptableValueRange<float>(0f, 2f)));
        DebugKeys = Config.Bind("Development", "EnableDebugKeys", true, "Enable F6-F11 development/test shortcuts.");
        ShowDebugText = Config.Bind("Development", "ShowDebugText", false, "Show the Pages of the Peak diagnostic/status text in the upper-left corner. Disabled by default for normal/release gameplay.");
        VerboseNetworkLogging = Config.Bind("Development", "VerboseNetworkLogging", false, "Write frequent multiplayer publish/event/heartbeat diagnostics to LogOutput.log. Leave OFF for normal gameplay; F6 diagnostics still work.");
        ScrollName = Config.Bind("Pages", "ScrollPrefabName", "", "Optional exact native Item object name; blank searches names containing scroll. F6 logs candidates. Missing mesh uses a labeled paper placeholder.");
        EnableCustomPageModels = Config.Bind("Page Model", "EnableCustomPageModels", true, "Load pagesofthepeak_pages from the PagesOfThePeak plugin folder and use the bundled Slenderman paper meshes instead of PEAK's scroll visual.");
        CustomPageScale = Config.Bind("Page Model", "Scale", 10f, new ConfigDescription("Uniform scale of the custom paper model. The supplied Slendpg FBX is authored very small; around 10 works well in PEAK.", new AcceptableValueRange<float>(0.02f, 20f)));
        CustomPageVerticalOffset = Config.Bind("Page Model", "VerticalOffset", 0f, new ConfigDescription("Additional vertical offset for the custom paper model. A small positive value gives the page a deliberate floating collectible look.", new AcceptableValueRange<float>(-2f, 2f)));
        CustomPagePitch = Config.Bind("Page Model", "PitchOffset", 0f, new ConfigDescription("X-axis rotation correction for the custom paper model.", new AcceptableValueRange<float>(-180f, 180f)));
        CustomPageYaw = Config.Bind("Page Model", "YawOffset", 0f, new ConfigDescription("Y-axis rotation correction for the custom paper model.", new AcceptableValueRange<float>(-180f, 180f)));
        CustomPageRoll = Config.Bind("Page Model", "RollOffset", 0f, new ConfigDescription("Z-axis rotation correction for the custom paper model.", new AcceptableValueRange<float>(-180f, 180f)));
        RandomizePageYaw = Config.Bind("Page Model", "RandomizeYaw", true, "Give each page a deterministic random Y rotation so the papers do not all face exactly the same direction.");
        ShowPageLabel = Config.Bind("Page Model", "ShowFloatingPAGELabel", true, "Show the old floating PAGE text above custom paper models. Disabled by default for immersion.");
        PageFloatingLabelSize = Config.Bind("Page Model", "FloatingPAGELabelSize", 0.025f, new ConfigDescription("World-space size of the floating PAGE label. This is independent of the custom page model Scale.", new AcceptableValueRange<float>(0.008f, 0.15f)));
        PageFloatingLabelHeight = Config.Bind("Page Model", "FloatingPAGELabelHeight", 0.55f, new ConfigDescription("World-space height of the floating PAGE label above the page origin.", new AcceptableValueRange<float>(0.05f, 2.5f)));
        ForcePageLitMaterials = Config.Bind("Page Model", "ForceLitMaterials", true, "Convert custom page materials to URP/Lit so darkness and the Pages of the Peak flashlight affect them normally.");
        DisablePageEmission = Config.Bind("Page Model", "DisableMaterialEmission", true, "Remove emission/self-illumination from custom page materials.");
        DisablePageEnvironmentReflections = Config.Bind("Page Model", "DisableEnvironmentReflections", true, "Disable light/reflection probes and specular environment highlights on custom pages so white paper does not glow in darkness.");
        PageFlashlightRevealMode = Config.Bind("Page Model", "FlashlightRevealMode", false, "Blackout helper: keep custom pages dark unless the built-in flashlight beam is hitting them. Turn this ON when using Pitch Black PEAK/night mods.");
        PageDarkVisibility = Config.Bind("Page Model", "DarkVisibility", 0.03f, new ConfigDescription("How visible custom pages remain outside the flashlight when FlashlightRevealMode is enabled.", new AcceptableValueRange<float>(0f, 0.5f)));
        PageFlashlightRevealBoost = Config.Bind("Page Model", "FlashlightRevealBoost", 2f, new ConfigDescription("How strongly the built-in flashlight restores page brightness.", new AcceptableValueRange<float>(0.25f, 5f)));
        PageRevealFadeSpeed = Config.Bind("Page Model", "RevealFadeSpeed", 12f, new ConfigDescription("How quickly pages fade between darkness and flashlight-lit appearance.", new AcceptableValueRange<float>(1f, 40f)));
        PagePromptFontSize = Config.Bind("Page Model", "PromptFontSize", 38f, new ConfigDescription("Size of the no-box '[F] Grab Page' PEAK-font interaction prompt.", new AcceptableValueRange<float>(18f, 72f)));

        // The helpers are added to the plugin's own GameObject, so they update as long as the
        // plugin exists. Each Initialize must follow its AddComponent before the helper's Update
        // reads the owner.
        world = new World(this);
        flashlight = gameObject.AddComponent<FlashlightController>();
        flashlight.Initialize(this);
        drowsyVisualSuppressor = gameObject.AddComponent<DrowsyVisualSuppressor>();
        drowsyVisualSuppressor.Initialize(this);
        pagePrompt = gameObject.AddComponent<PagePromptController>();
        pagePrompt.Initialize(this);
        // Loaded once; any failure leaves slenderPrefab null and the native Scoutmaster visual is
        // used.
        LoadSlenderBundle();

        harmony = new Harmony(Guid);
        // Applies every Harmony patch in this assembly under the Guid ID; OnDestroy removes them
        // by the same ID.
        harmony.PatchAll();
        // Registers this instance for OnEvent; OnDestroy unregisters it.
        PhotonNetwork.AddCallbackTarget(this);

        Log("Loaded Pages of the Peak 0.1.1 MULTIPLAYER FIX 5 PERFORMANCE [0.1.1-mpfix5]. L flashlight; F6 MP diagnostics; F7 pages; F8 debug reward; F9 watch; F10 hunt; F11 reset. F activates pages.");
        Logger.LogInfo("POTP NETWORK BUILD=" + NetworkBuild + " | protocol=QUASADEX.PagesOfThePeak.3 | StateWire=v1 | eventCode=" + EventCode);
    }

    private void OnDestroy()
    {
        // Only the master owns the spawned room object, so only it destroys the enemy.
        if (Host) DestroyEnemy();
        PhotonNetwork.RemoveCallbackTarget(this);

        if (PhotonNetwork.InRoom)
        {
            // In Photon, a property set to null is removed, so peers stop seeing this client's
            // build and pending request; the host also removes the shared state.
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [PlayerKey] = null, [PlayerUseKey] = null });
            if (Host && PhotonNetwork.CurrentRoom != null)
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomStateKey] = null });
        }

        harmony?.UnpatchAll(harmony.Id);
        world?.Dispose();
        flashlight?.Dispose();
        flashlight = null;
        drowsyVisualSuppressor?.Dispose();
        drowsyVisualSuppressor = null;
        pagePrompt?.Dispose();
        pagePrompt = null;

        foreach (GameObject visual in slenderVisuals.Values)
        {
            if (visual) Destroy(visual);
        }
        slenderVisuals.Clear();

        // Unload(false) releases the bundle but leaves already loaded assets and instances in
        // place.
        if (slenderBundle != null) slenderBundle.Unload(false);
        slenderBundle = null;
        slenderPrefab = null;
        Instance = null;
    }

    private bool AllModded()
    {
        // Collects the nicknames of players whose build property is missing or different; one
        // mismatch makes the notice read "Waiting for matching mod: " plus that name.
        string[] missing = PhotonNetwork.PlayerList
            .Where(p => !p.CustomProperties.TryGetValue(PlayerKey, out object build) || !object.Equals(build, NetworkBuild))
            .Select(p => p.NickName)
            .ToArray();
        waitingReason = missing.Length == 0 ? "" : "Waiting for matching mod: " + string.Join(", ", missing);
        return missing.Length == 0;
    }

    private bool InClimb()
    {
        // A climb needs a room, an initialized map and a local character outside the airport.
        return PhotonNetwork.InRoom && MapHandler.ExistsAndInitialized && Character.localCharacter && !Character.localCharacter.inAirport;
    }

    private MapHandler ResolveMapFast()
    {
        // A destroyed MapHandler tests false, so a stale cache triggers a new search, at most once
        // per second.
        if (cachedMap) return cachedMap;
        if (Time.unscaledTime < nextMapLookup) return null;
        nextMapLookup = Time.unscaledTime + 1f;
        cachedMap = FindFirstObjectByType<MapHandler>();
        return cachedMap;
    }

    private void Update()
    {
        // Outside a room every per-room flag resets, so the next room re-advertises and re-detects
        // the master and map.
        if (!PhotonNetwork.InRoom)
        {
            if (active) ClearLocal();
            advertised = false;
            cachedMap = null;
            cachedAllModded = false;
            masterId = 0;
            mapId = 0;
            return;
        }

        if (!advertised)
        {
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [PlayerKey] = NetworkBuild });
            advertised = true;
            Logger.LogInfo("MP ADVERTISE actor=" + PhotonNetwork.LocalPlayer.ActorNumber + " build=" + NetworkBuild + " master=" + PhotonNetwork.MasterClient.ActorNumber + " isMaster=" + PhotonNetwork.IsMasterClient);
        }

        int master = PhotonNetwork.MasterClient.ActorNumber;
        // A new master invalidates the old run: if this client is now the master it destroys the
        // enemy it can resolve, every client clears its state, and the new host begins a fresh run
        // later in Update.
        if (masterId != 0 && masterId != master)
        {
            if (Host) DestroyEnemy();
            ClearLocal();
            mapId = 0;
            Log("Host changed: curse progress restarts; PEAK match continues.");
        }
        masterId = master;

        if (VerboseNetworkLogging.Value && Time.unscaledTime >= nextNetworkHeartbeat)
        {
            nextNetworkHeartbeat = Time.unscaledTime + 5f;
            LogNetworkSummary("heartbeat");
        }

        // Leaving the climb tears the curse down; mapId is cleared so the next map is not treated
        // as a change.
        if (!InClimb())
        {
            if (active)
            {
                if (Host) DestroyEnemy();
                ClearLocal();
            }
            mapId = 0;
            return;
        }

        MapHandler map = ResolveMapFast();
        if (!map) return;

        // A different MapHandler instance means a new map, so local state is dropped and the host
        // begins again below.
        if (mapId != 0 && mapId != map.GetInstanceID())
        {
            if (Host) DestroyEnemy();
            ClearLocal();
        }
        mapId = map.GetInstanceID();

        if (Host && Time.unscaledTime >= nextModRosterCheck)
        {
            nextModRosterCheck = Time.unscaledTime + 0.5f;
            cachedAllModded = AllModded();
        }

        // The host runs the curse only when every player has the same build; otherwise any active
        // curse is torn down and the waiting reason is shown.
        if (Host && !cachedAllModded)
        {
            if (active)
            {
                DestroyEnemy();
                ClearLocal();
            }
            notice = waitingReason;
            return;
        }

        // Begin runs whenever the host is inactive at this point, which follows every reset above.
        if (Host && !active) Begin();

        if (!Host && Time.unscaledTime >= nextRoomPoll)
        {
            // Clients poll the room property every 0.35 s while their snapshot is missing,
            // inactive or older than 2.5 s, and read it only in that case; otherwise they check
            // every 1.5 s.
            bool needsSnapshot = !active || lastSnapshot <= 0f || Time.unscaledTime - lastSnapshot > 2.5f;
            nextRoomPoll = Time.unscaledTime + (needsSnapshot ? 0.35f : 1.5f);
            if (needsSnapshot) TryApplyRoomSnapshot();
        }

        // Scans player use properties every 0.1 s as a second route for page requests.
        if (Host && Time.unscaledTime >= nextFallbackPoll)
        {
            nextFallbackPoll = Time.unscaledTime + 0.1f;
            PollPageUseFallbacks();
        }

        // Clients ask for a state every 2 s; the host answers with a Publish aimed at the sender.
        if (!Host && Time.unscaledTime >= nextRequest)
        {
            nextRequest = Time.unscaledTime + 2f;
            Send(new Message { kind = "sync" }, ReceiverGroup.MasterClient);
        }

        // A client with no snapshot for 5 s drops its state until the next poll or event restores
        // it. Because the host publishes every 2 s, this takes several missed updates.
        if (!Host && active && Time.unscaledTime - lastSnapshot > 5f) ClearLocal();

        if (DebugKeys.Value && Keyboard.current != null && Keyboard.current.f6Key.wasPressedThisFrame)
        {
            LogNetworkSummary("F6");
            world.Diagnostics();
        }

        // Nothing below runs until the curse is active on this client.
        if (!active)
        {
            pagePrompt?.SetVisible(false);
            return;
        }

        world.Refresh(State);
        // The look-at raycast for the prompt runs at most 15 times per second.
        if (Time.unscaledTime >= nextPromptProbe)
        {
            nextPromptProbe = Time.unscaledTime + (1f / 15f);
            pagePrompt?.SetVisible(world.LookingAt(State) != null);
        }

        UpdateNetworkPresentation();

        if (Host)
        {
            // Uses Time.time, so the 5 s segment and seeding check stops while game time is scaled
            // to 0.
            if (Time.time >= tick)
            {
                tick = Time.time + 5f;
                int segment = (int)MapHandler.CurrentSegmentNumber;
                // A segment change resets pages and encounters first, so seeding then fills the
                // new segment.
                if (segment != lastSegment) EnterSegment(segment);
                SeedPages(segment);
            }

            Scoutmaster enemy = ResolveEnemy();
            // An encounter phase without an enemy object, or an enemy past eventEnd, ends the
            // encounter and starts the cooldown.
            if ((State.phase == "Watching" || State.phase == "Hunt") && !enemy)
                EndEvent();
            else if (enemy && Time.time >= eventEnd)
                EndEvent();

            // A new encounter starts only once at least one page is counted, no enemy exists and
            // the cooldown has elapsed.
            if (State.pages > 0 && !ResolveEnemy() && Time.time >= eventAt) StartEvent(false);

            if (Time.unscaledTime >= broadcast)
            {
                broadcast = Time.unscaledTime + 2f;
                Publish();
            }
        }

        // F picks the page under the crosshair; the host collects directly, and clients send a
        // request that the host validates.
        if (Keyboard.current != null && Keyboard.current.fKey.wasPressedThisFrame && Time.unscaledTime >= pendingUntil)
        {
            Page page = world.LookingAt(State);
            if (page != null)
            {
                pendingUntil = Time.unscaledTime + 1f;
                if (Host)
                    Collect(page.id, PhotonNetwork.LocalPlayer.ActorNumber);
                else
                    RequestPageUse(page.id);
            }
        }

        if (DebugKeys.Value) Keys();
        // Runs last, inside a wrapper, so a gaze error cannot undo the frame's earlier work.
        SafeUpdateWatchGazeEffects();
    }

    /// <summary>
    /// Starts a fresh host run: removes leftover tagged enemies, creates a new run ID, copies the
    /// current RegenPerPage into the state, clears per-run tracking and puts the first encounter
    /// check 12 s ahead.
    /// </summary>
    private void Begin()
    {
        foreach (Scoutmaster scout in FindObjectsByType<Scoutmaster>(FindObjectsSortMode.None))
        {
            if (IsOurEnemy(scout)) DestroyEnemyObject(scout.gameObject);
        }

        localEnemy = null;
        localTarget = null;
        active = true;
        // A new run ID per Begin lets clients tell runs apart, so ApplyStateSnapshot discards old
        // visuals and attack serials.
        State = new RunState { run = System.Guid.NewGuid().ToString("N"), bonusPerPage = Bonus.Value };
        attempts.Clear();
        knocked.Clear();
        mercyUsedThisSegment.Clear();
        lastUseFallback.Clear();
        lastRemoteAttackSerial = 0;
        eventAt = Time.time + 12f;
        tick = 0f;
        // Forces EnterSegment on the next tick.
        lastSegment = -1;
        Log("New curse started. " + PageCount.Value + " pages per biome; page count and regen reset at each segment transition. F to activate.");
        Publish();
    }

    /// <summary>
    /// Returns this client to the inactive state and destroys page visuals. It does not destroy the
    /// enemy object, so host callers run DestroyEnemy first.
    /// </summary>
    private void ClearLocal()
    {
        localEnemy = null;
        localTarget = null;
        active = false;
        State = new RunState();
        world.Clear();
        attempts.Clear();
        knocked.Clear();
        mercyUsedThisSegment.Clear();
        requests.Clear();
        lastUseFallback.Clear();
        lastRemoteAttackSerial = 0;
        lastSnapshot = 0f;
        watchDrowsyPending = 0f;
        watchEffectFaulted = false;
        lastSegment = -1;
    }

    /// <summary>
    /// Host-side segment transition: removes any enemy, destroys page visuals, lets RunState reset
    /// its per-segment data, clears per-segment tracking including mercy knockouts, and delays the
    /// next encounter by 12 s.
    /// </summary>
    private void EnterSegment(int segment)
    {
        if (ResolveEnemy()) DestroyEnemy();
        world.Clear();
        State.ResetSegment(segment);
        attempts.Clear();
        knocked.Clear();
        mercyUsedThisSegment.Clear();
        lastRemoteAttackSerial = 0;
        attackGrace = 0f;
        moveCheck = 0f;
        huntDiagnostic = "";
        watchDrowsyPending = 0f;
        watchEffectFaulted = false;
        eventEnd = 0f;
        eventAt = Time.time + 12f;
        lastSegment = segment;
        Log("Entered segment " + segment + ": page count and stamina regen reset; seeding " + PageCount.Value + " pages.");
        Publish();
    }

    /// <summary>
    /// Fills the current segment up to PagesPerBiome. Each call makes up to three passes of 60
    /// attempts with minimum spacings of 12, 9 and 6 m, loosening spacing on crowded terrain; after
    /// 120 calls a segment is no longer seeded.
    /// </summary>
    private void SeedPages(int segment)
    {
        // Seeding needs a living local character on the host.
        if (!Alive(Character.localCharacter)) return;

        int placed = State.worldPages.Count(p => p.segment == segment);
        // Stops when the segment is full or the total across all segments reaches StateWire's page
        // cap.
        if (placed >= PageCount.Value || State.worldPages.Count >= StateWire.MaxPages) return;

        attempts.TryGetValue(segment, out int tries);
        if (tries >= 120) return;
        attempts[segment] = tries + 1;

        GameObject segmentParent = MapHandler.CurrentMapSegment?.segmentParent;
        Transform segmentRoot = segmentParent ? segmentParent.transform : null;
        Campfire campfire = MapHandler.CurrentCampfire;
        List<Vector3> occupied = State.worldPages.Where(p => p.segment == segment).Select(p => p.position).ToList();
        // The campfire counts as occupied, so spacing also applies around it.
        if (campfire) occupied.Add(campfire.transform.position);

        float[] spacingPasses = { 12f, 9f, 6f };
        foreach (float spacing in spacingPasses)
        {
            for (int attempt = 0; attempt < 60 && placed < PageCount.Value; attempt++)
            {
                if (!world.BiomeGround(segmentRoot, occupied, spacing, out Vector3 pos)) continue;
                // A spot must be at least 8 m from the campfire and at least the current pass's
                // spacing from every page in this segment.
                if (campfire && Vector3.Distance(pos, campfire.transform.position) < 8f) continue;
                if (State.worldPages.Any(p => p.segment == segment && Vector3.Distance(p.position, pos) < spacing)) continue;

                // IDs follow the list length starting at 1, so they stay unique while pages are
                // only appended.
                State.worldPages.Add(new Page { id = State.worldPages.Count + 1, segment = segment, position = pos });
                occupied.Add(pos);
                placed++;
                Logger.LogInfo("PAGE placed id=" + State.worldPages.Count + " segment=" + segment + " pos=" + pos + " spacingPass=" + spacing.ToString("0") + "m");
            }
            if (placed >= PageCount.Value) break;
        }

        Log("Segment " + segment + ": " + placed + "/" + PageCount.Value + " pages placed across biome.");
        Publish();
    }

    /// <summary>
    /// Host-side check of a page use by an actor: the page must exist and be unused, and that
    /// actor's living character must be within 4 m with clear sight to it before RunState.Collect
    /// records it.
    /// </summary>
    private void Collect(int id, int actor)
    {
        if (!Host || !active) return;

        Page page = State.worldPages.Find(x => x.id == id);
        Character collector = Character.AllCharacters.FirstOrDefault(x => Alive(x) && x.photonView.OwnerActorNr == actor);
        if (page == null || page.used || !collector || Vector3.Distance(collector.Center, page.position) > 4f || !World.ClearSight(collector.Head, page.position))
            return;
        if (!State.Collect(id, actor)) return;

        // The first page of a run brings the first encounter forward to 6–12 s later.
        if (State.pages == 1) eventAt = Time.time + UnityEngine.Random.Range(6f, 12f);
        // Example: 3 owned pages at a bonus of 0.02 prints +6%.
        Log("Page " + id + " activated. Shared threat: " + State.pages + "; collector regen +" + (State.Owned(actor) * State.bonusPerPage * 100f).ToString("0") + "%.");
        Publish();
    }

    /// <summary>
    /// A non-zero actor targets that one player; otherwise the receiver group is used. Every event
    /// is sent reliably.
    /// </summary>
    private void SendJson(string json, ReceiverGroup group, int actor = 0)
    {
        RaiseEventOptions options = actor != 0
            ? new RaiseEventOptions { TargetActors = new[] { actor } }
            : new RaiseEventOptions { Receivers = group };
        PhotonNetwork.RaiseEvent(EventCode, json, options, SendOptions.SendReliable);
    }

    private void Send(Message message, ReceiverGroup group, int actor = 0)
    {
        SendJson(JsonUtility.ToJson(message), group, actor);
    }

    /// <summary>
    /// Bumps the revision, encodes the state, and sends it two ways: as the room property for
    /// polling and as an event to all others or to one actor.
    /// </summary>
    private void Publish(int actor = 0)
    {
        if (!Host || !active) return;

        // The revision rises before every send, including targeted ones, so clients can reject
        // older or repeated states.
        State.revision++;
        string payload = StateWire.Encode(State);
        if (string.IsNullOrEmpty(payload))
        {
            Logger.LogError("MP PUBLISH aborted: StateWire.Encode returned an empty payload.");
            return;
        }

        string json = JsonUtility.ToJson(new Message { kind = "state", run = State.run, payload = payload });
        if (PhotonNetwork.CurrentRoom != null)
            PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [RoomStateKey] = json });

        if (VerboseNetworkLogging.Value)
        {
            Logger.LogInfo("MP PUBLISH rev=" + State.revision + " pages=" + State.pages + " worldPages=" + (State.worldPages == null ? -1 : State.worldPages.Count) + " phase=" + State.phase + " enemy=" + State.enemy + " target=" + State.target + " payloadLen=" + payload.Length + " jsonLen=" + json.Length + " targetActor=" + actor);
        }
        SendJson(json, ReceiverGroup.Others, actor);
    }

    /// <summary>
    /// Accepts a decoded state only if it is well formed and comes from a different run or has a
    /// strictly higher revision.
    /// </summary>
    private bool ApplyStateSnapshot(RunState incoming, string source)
    {
        if (incoming == null || incoming.worldPages == null || incoming.worldPages.Count > StateWire.MaxPages || string.IsNullOrEmpty(incoming.run))
            return false;

        // A repeated revision still refreshes lastSnapshot, which keeps the 5 s timeout in Update
        // from clearing a quiet but connected client.
        if (State.run == incoming.run && incoming.revision <= State.revision)
        {
            lastSnapshot = Time.unscaledTime;
            return false;
        }

        bool newRun = State.run != incoming.run;
        bool newSegment = State.segment != incoming.segment;
        // Page visuals and the attack serial belong to one run and segment, so they reset when
        // either changes.
        if (newRun || newSegment)
        {
            world.Clear();
            lastRemoteAttackSerial = 0;
        }

        // The incoming object replaces State outright; nothing from the previous state is merged.
        State = incoming;
        active = true;
        lastSnapshot = Time.unscaledTime;

        if (VerboseNetworkLogging.Value)
        {
            Logger.LogInfo("MP STATE applied via " + source + " rev=" + State.revision + " segment=" + State.segment + " pages=" + State.pages + " worldPages=" + State.worldPages.Count + " phase=" + State.phase + " enemy=" + State.enemy + " target=" + State.target);
        }
        return true;
    }

    /// <summary>
    /// Client path that reads the room property. Each rejection is logged with its reason, and
    /// anything over 100000 characters is refused before parsing.
    /// </summary>
    private void TryApplyRoomSnapshot()
    {
        if (Host || !PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null) return;
        if (!PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomStateKey, out object raw)) return;

        if (!(raw is string json))
        {
            Logger.LogWarning("MP ROOM SNAPSHOT rejected: room property exists but is " + (raw == null ? "null" : raw.GetType().FullName));
            return;
        }
        if (string.IsNullOrEmpty(json) || json.Length > 100000)
        {
            Logger.LogWarning("MP ROOM SNAPSHOT rejected: invalid length=" + json.Length);
            return;
        }

        Message message;
        try
        {
            message = JsonUtility.FromJson<Message>(json);
        }
        catch (Exception ex)
        {
            Logger.LogError("MP ROOM SNAPSHOT JSON failed: " + ex.GetBaseException().Message);
            return;
        }

        if (message == null)
        {
            Logger.LogWarning("MP ROOM SNAPSHOT rejected: deserialized message is null.");
            return;
        }
        if (message.mod != "QUASADEX.PagesOfThePeak.3")
        {
            Logger.LogWarning("MP ROOM SNAPSHOT rejected: protocol=" + (message.mod ?? "<null>") + " expected=QUASADEX.PagesOfThePeak.3");
            return;
        }
        if (message.kind != "state")
        {
            Logger.LogWarning("MP ROOM SNAPSHOT rejected: kind=" + (message.kind ?? "<null>"));
            return;
        }
        if (string.IsNullOrEmpty(message.payload))
        {
            Logger.LogWarning("MP ROOM SNAPSHOT rejected: payload is empty.");
            return;
        }

        RunState incoming = StateWire.Decode(message.payload);
        if (incoming == null)
        {
            Logger.LogWarning("MP ROOM SNAPSHOT rejected: StateWire decode failed. payloadLen=" + message.payload.Length);
            return;
        }
        ApplyStateSnapshot(incoming, "room-cache");
    }

    /// <summary>
    /// Sends the use event and also writes the request into a player property, so the host can act
    /// on it through PollPageUseFallbacks if the event is missed. Collect checks the page's used
    /// flag before counting it.
    /// </summary>
    private void RequestPageUse(int pageId)
    {
        if (Host || !active || string.IsNullOrEmpty(State.run)) return;

        Send(new Message { kind = "use", run = State.run, id = pageId }, ReceiverGroup.MasterClient);
        useNonce++;
        // Example: run abc, page 7 and the third request give abc|7|3.
        string request = State.run + "|" + pageId + "|" + useNonce;
        PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { [PlayerUseKey] = request });

        if (VerboseNetworkLogging.Value)
            Logger.LogInfo("MP PAGE request id=" + pageId + " run=" + State.run + " nonce=" + useNonce);
    }

    /// <summary>
    /// Host-side poll of other players' request properties; it feeds the same Collect validation as
    /// the use event.
    /// </summary>
    private void PollPageUseFallbacks()
    {
        if (!Host || !active) return;

        foreach (Player player in PhotonNetwork.PlayerList)
        {
            if (player == null || player.ActorNumber == PhotonNetwork.LocalPlayer.ActorNumber) continue;
            if (!player.CustomProperties.TryGetValue(PlayerUseKey, out object raw)) continue;
            if (!(raw is string request) || string.IsNullOrEmpty(request)) continue;
            // An identical string is skipped, which is why the nonce is part of every request.
            if (lastUseFallback.TryGetValue(player.ActorNumber, out string previous) && previous == request) continue;

            lastUseFallback[player.ActorNumber] = request;
            string[] parts = request.Split('|');
            // Malformed requests and requests from another run are recorded as seen but not acted
            // on.
            if (parts.Length == 3 && parts[0] == State.run && int.TryParse(parts[1], out int pageId))
                Collect(pageId, player.ActorNumber);
        }
    }

    /// <summary>
    /// Makes sure every client has the custom visual. Because the host drives pose and audio in
    /// EnemyUpdate, only clients mirror running, hunt audio and attacks from the published state
    /// here.
    /// </summary>
    private void UpdateNetworkPresentation()
    {
        if (!active) return;

        Scoutmaster enemy = ResolveEnemy();
        if (!enemy) return;

        AttachCustomVisual(enemy);
        if (Host) return;

        bool hunting = State.phase == "Hunt";
        Character enemyCharacter = enemy.GetComponent<Character>();
        // Clients show running only once pages reach the sprint count during a hunt and the enemy
        // is not climbing, matching the host's sprint rule.
        bool runPreferred = hunting && State.pages >= HuntSprintAtPages.Value && (!enemyCharacter || enemyCharacter.data == null || !enemyCharacter.data.isClimbingAnything);
        UpdateCustomVisualMotion(enemy, runPreferred);
        UpdateCustomVisualHuntAudio(enemy, hunting);

        // Each increase of attackSerial plays one attack; resetting lastRemoteAttackSerial on a
        // new run or segment lets serials start over.
        if (State.attackSerial > lastRemoteAttackSerial)
        {
            lastRemoteAttackSerial = State.attackSerial;
            TriggerCustomVisualAttack(enemy);
        }
    }

    /// <summary>
    /// Handles Photon events with this plugin's code. The host answers sync and use messages;
    /// clients accept state, down and kill messages only from the current master.
    /// </summary>
    public void OnEvent(EventData photonEvent)
    {
        // Non-string or oversized payloads are dropped before any JSON parsing.
        if (photonEvent.Code != EventCode || !(photonEvent.CustomData is string json) || json.Length > 100000 || !PhotonNetwork.InRoom)
            return;

        if (VerboseNetworkLogging.Value)
            Logger.LogInfo("MP EVENT received sender=" + photonEvent.Sender + " bytes=" + json.Length + " host=" + Host);

        Message message;
        try
        {
            message = JsonUtility.FromJson<Message>(json);
        }
        catch
        {
            return;
        }
        if (message == null || message.mod != "QUASADEX.PagesOfThePeak.3") return;

        if (VerboseNetworkLogging.Value)
            Logger.LogInfo("MP MESSAGE parsed kind=" + (message.kind ?? "<null>") + " run=" + (message.run ?? "<null>") + " payloadLen=" + (message.payload == null ? -1 : message.payload.Length));

        if (Host && (message.kind == "sync" || message.kind == "use"))
        {
            // The host answers only while active and only when every player has the matching
            // build, and it drops repeats from one sender within 0.15 s.
            if (!active || !AllModded()) return;
            if (requests.TryGetValue(photonEvent.Sender, out float lastRequest) && Time.unscaledTime - lastRequest < 0.15f) return;
            requests[photonEvent.Sender] = Time.unscaledTime;

            if (message.kind == "sync")
            {
                Publish(photonEvent.Sender);
                return;
            }
            // Use messages from another run are ignored.
            if (message.run == State.run) Collect(message.id, photonEvent.Sender);
            return;
        }

        // Clients ignore anything not sent by the master and anything that arrives outside a
        // climb.
        if (photonEvent.Sender != PhotonNetwork.MasterClient.ActorNumber || Host || !InClimb()) return;

        if (message.kind == "state")
        {
            if (string.IsNullOrEmpty(message.payload))
            {
                Logger.LogWarning("MP EVENT state rejected: payload is empty.");
                return;
            }
            RunState incoming = StateWire.Decode(message.payload);
            if (incoming == null)
            {
                Logger.LogWarning("MP EVENT state rejected: StateWire decode failed. payloadLen=" + message.payload.Length);
                return;
            }
            ApplyStateSnapshot(incoming, "RaiseEvent");
            return;
        }

        // Down and kill apply only to the local character whose ViewID matches, in the current
        // run; a kill falls back to a knockout when no death method can be invoked.
        if ((message.kind == "down" || message.kind == "kill") && active && message.run == State.run)
        {
            Character local = Character.localCharacter;
            if (Alive(local) && local.photonView && local.photonView.ViewID == message.id)
            {
                if (message.kind == "kill")
                {
                    if (!KillCharacterCompat(local))
                    {
                        Logger.LogWarning("Full-death API was unavailable; falling back to knockout.");
                        local.PassOutInstantly();
                    }
                }
                else
                {
                    local.PassOutInstantly();
                }
            }
        }
    }

    /// <summary>
    /// Writes one diagnostic line with room, role, build and state details; any error is caught, so
    /// F6 and the heartbeat cannot throw.
    /// </summary>
    private void LogNetworkSummary(string reason)
    {
        try
        {
            bool inRoom = PhotonNetwork.InRoom;
            int actor = PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            int master = inRoom && PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.ActorNumber : 0;

            string localProp = "<none>";
            if (PhotonNetwork.LocalPlayer != null && PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(PlayerKey, out object localBuild))
                localProp = localBuild == null ? "<null>" : localBuild.ToString();

            bool hasRoomState = false;
            int roomStateLength = 0;
            string roomStateType = "<none>";
            if (inRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomStateKey, out object roomState))
            {
                hasRoomState = true;
                roomStateType = roomState == null ? "<null>" : roomState.GetType().FullName;
                if (roomState is string roomStateJson) roomStateLength = roomStateJson.Length;
            }

            var peers = new List<string>();
            if (inRoom)
            {
                foreach (Player player in PhotonNetwork.PlayerList)
                {
                    string build = "<none>";
                    if (player.CustomProperties.TryGetValue(PlayerKey, out object peerBuild))
                        build = peerBuild == null ? "<null>" : peerBuild.ToString();
                    peers.Add(player.ActorNumber + ":" + player.NickName + "=" + build);
                }
            }

            Logger.LogInfo(
                "MP DIAG [" + reason + "] build=" + NetworkBuild +
                " inRoom=" + inRoom +
                " actor=" + actor +
                " master=" + master +
                " isMaster=" + PhotonNetwork.IsMasterClient +
                " inClimb=" + InClimb() +
                " active=" + active +
                " advertised=" + advertised +
                " localProp=" + localProp +
                " roomState=" + hasRoomState +
                " roomStateType=" + roomStateType +
                " roomStateLen=" + roomStateLength +
                " stateRun=" + (string.IsNullOrEmpty(State.run) ? "<none>" : State.run) +
                " rev=" + State.revision +
                " segment=" + State.segment +
                " pages=" + State.pages +
                " worldPages=" + (State.worldPages == null ? -1 : State.worldPages.Count) +
                " phase=" + State.phase +
                " lastSnapshotAge=" + (lastSnapshot <= 0f ? "never" : (Time.unscaledTime - lastSnapshot).ToString("0.00") + "s") +
                " peers=[" + string.Join(", ", peers) + "]");
        }
        catch (Exception ex)
        {
            Logger.LogError("MP DIAG failed: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Prefers the ViewID in State.enemy and accepts only a Scoutmaster tagged by this plugin;
    /// otherwise it falls back to the host's local reference.
    /// </summary>
    private Scoutmaster ResolveEnemy()
    {
        if (State.enemy != 0)
        {
            PhotonView view = PhotonView.Find(State.enemy);
            if (view)
            {
                Scoutmaster scout = view.GetComponent<Scoutmaster>();
                if (scout && IsOurEnemy(scout)) return scout;
            }
        }
        if (localEnemy) return localEnemy;
        return null;
    }

    /// <summary>
    /// Looks up the target the same way: the ViewID from state, then the host's local reference,
    /// then the local character in offline mode, each only if alive.
    /// </summary>
    private Character ResolveTarget()
    {
        if (State.target != 0)
        {
            Character target = Character.AllCharacters.FirstOrDefault(c => Alive(c) && c.photonView && c.photonView.ViewID == State.target);
            if (target) return target;
        }
        if (localTarget && Alive(localTarget)) return localTarget;
        if (PhotonNetwork.OfflineMode && Alive(Character.localCharacter)) return Character.localCharacter;
        return null;
    }

    /// <summary>
    /// Unity's bool conversion returns false for a missing or destroyed enemy.
    /// </summary>
    private bool HasEnemy()
    {
        return ResolveEnemy();
    }

    /// <summary>
    /// Objects with a ViewID are destroyed through Photon while in a room; anything else, or any
    /// failure, is destroyed locally.
    /// </summary>
    private void DestroyEnemyObject(GameObject go)
    {
        if (!go) return;
        try
        {
            PhotonView view = go.GetComponent<PhotonView>();
            if (PhotonNetwork.InRoom && view && view.ViewID != 0)
                PhotonNetwork.Destroy(go);
            else
                Destroy(go);
        }
        catch
        {
            if (go) Destroy(go);
        }
    }

    /// <summary>
    /// Loads the first file named pagesofthepeak_slender under the plugins folder as an
    /// AssetBundle. The prefab is chosen by a path ending in /slender.prefab, else any prefab with
    /// slender in its path, else any prefab. Every failure unloads the bundle and leaves
    /// slenderPrefab null, which makes AttachCustomVisual do nothing.
    /// </summary>
    private void LoadSlenderBundle()
    {
        if (!EnableCustomSlender.Value) return;

        try
        {
            string[] files = Directory.GetFiles(Paths.PluginPath, "pagesofthepeak_slender", SearchOption.AllDirectories);
            if (files == null || files.Length == 0)
            {
                Logger.LogWarning("Custom Slender model enabled, but pagesofthepeak_slender was not found under BepInEx/plugins. Native Scoutmaster visual will be used.");
                return;
            }

            slenderBundlePath = files[0];
            slenderBundle = AssetBundle.LoadFromFile(slenderBundlePath);
            if (slenderBundle == null)
            {
                Logger.LogWarning("Could not load Slender AssetBundle: " + slenderBundlePath + ". Native Scoutmaster visual will be used.");
                return;
            }

            string[] assetNames = slenderBundle.GetAllAssetNames();
            string prefabName = assetNames.FirstOrDefault(n => n.EndsWith("/slender.prefab", StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrEmpty(prefabName))
                prefabName = assetNames.FirstOrDefault(n => n.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase) && n.IndexOf("slender", StringComparison.OrdinalIgnoreCase) >= 0);
            if (string.IsNullOrEmpty(prefabName))
                prefabName = assetNames.FirstOrDefault(n => n.EndsWith(".prefab", StringComparison.OrdinalIgnoreCase));

            if (string.IsNullOrEmpty(prefabName))
            {
                Logger.LogWarning("Slender AssetBundle loaded, but it contains no prefab. Assets: " + string.Join(", ", assetNames));
                slenderBundle.Unload(false);
                slenderBundle = null;
                return;
            }

            slenderPrefab = slenderBundle.LoadAsset<GameObject>(prefabName);
            if (!slenderPrefab)
            {
                Logger.LogWarning("Slender prefab could not be loaded from AssetBundle entry: " + prefabName);
                slenderBundle.Unload(false);
                slenderBundle = null;
                return;
            }

            Logger.LogInfo("Custom Slender bundle ready: " + Path.GetFileName(slenderBundlePath) + " | prefab=" + prefabName);

            // Logs the animator's clip and parameter names, which the driver's name-based animator
            // calls depend on.
            Animator animator = slenderPrefab.GetComponentInChildren<Animator>(true);
            if (animator && animator.runtimeAnimatorController)
            {
                Logger.LogInfo("Slender animation clips: " + string.Join(", ", animator.runtimeAnimatorController.animationClips.Where(c => c).Select(c => c.name).Distinct().ToArray()));
                Logger.LogInfo("Slender animator parameters: " + string.Join(", ", animator.parameters.Select(p => p.name + ":" + p.type).ToArray()));
            }
        }
        catch (Exception ex)
        {
            Logger.LogError("Custom Slender bundle load failed; native Scoutmaster visual will be used. " + ex.GetBaseException().Message);
            slenderPrefab = null;
            if (slenderBundle != null)
            {
                slenderBundle.Unload(false);
                slenderBundle = null;
            }
        }
    }

    /// <summary>
    /// Replaces each material on the visual with a new one, on URP/Lit or copied from the source,
    /// carrying over textures, color, smoothness and metallic. In blackout mode it also turns off
    /// probes, reflections and specular highlights. Every result is forced opaque.
    /// </summary>
    private void FixSlenderMaterials(GameObject visual)
    {
        if (!visual) return;

        bool blackout = UseSlenderBlackoutRendering();
        Shader lit = Shader.Find("Universal Render Pipeline/Lit");
        if (!lit)
        {
            Logger.LogWarning("URP/Lit shader was not found. Slender materials could not be forced to scene lighting.");
            return;
        }

        bool stripReflections = DisableSlenderEnvironmentReflections.Value && blackout;
        // Maps a source material's instance ID to its replacement, so a material shared by several
        // renderers is converted once per call.
        var converted = new Dictionary<int, Material>();

        foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
        {
            if (!renderer) continue;

            renderer.receiveShadows = true;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            if (stripReflections)
            {
                renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
                renderer.lightProbeUsage = LightProbeUsage.Off;
            }
            else
            {
                renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
                renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
            }

            Material[] materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material source = materials[i];
                if (!source) continue;

                if (converted.TryGetValue(source.GetInstanceID(), out Material cached) && cached)
                {
                    materials[i] = cached;
                    continue;
                }

                Texture baseMap = null;
                Texture bumpMap = null;
                Texture metallicMap = null;
                Texture occlusionMap = null;
                Color baseColor = Color.white;
                float smoothness = 0.35f;
                float metallic = 0f;

                if (source.HasProperty("_BaseMap")) baseMap = source.GetTexture("_BaseMap");
                if (!baseMap && source.HasProperty("_MainTex")) baseMap = source.GetTexture("_MainTex");
                if (source.HasProperty("_BumpMap")) bumpMap = source.GetTexture("_BumpMap");
                if (source.HasProperty("_MetallicGlossMap")) metallicMap = source.GetTexture("_MetallicGlossMap");
                if (source.HasProperty("_OcclusionMap")) occlusionMap = source.GetTexture("_OcclusionMap");

                if (source.HasProperty("_BaseColor")) baseColor = source.GetColor("_BaseColor");
                else if (source.HasProperty("_Color")) baseColor = source.GetColor("_Color");

                if (source.HasProperty("_Smoothness")) smoothness = source.GetFloat("_Smoothness");
                else if (source.HasProperty("_Glossiness")) smoothness = source.GetFloat("_Glossiness");

                if (source.HasProperty("_Metallic")) metallic = source.GetFloat("_Metallic");

                // Only RGB is scaled and alpha is kept; for example, a multiplier of 0.5 turns a
                // channel of 0.8 into 0.4.
                baseColor.r *= SlenderAlbedoMultiplier.Value;
                baseColor.g *= SlenderAlbedoMultiplier.Value;
                baseColor.b *= SlenderAlbedoMultiplier.Value;

                // Either branch creates a new material, so the bundle's own materials are not
                // modified.
                Material material = ForceSlenderLitMaterials.Value ? new Material(lit) : new Material(source);
                material.name = source.name + "_POTP_Lit";

                if (material.HasProperty("_BaseMap") && baseMap) material.SetTexture("_BaseMap", baseMap);
                if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", baseColor);
                if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", Mathf.Clamp01(smoothness));
                if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", stripReflections ? 0f : Mathf.Clamp01(metallic));

                if (stripReflections)
                {
                    if (material.HasProperty("_EnvironmentReflections")) material.SetFloat("_EnvironmentReflections", 0f);
                    if (material.HasProperty("_SpecularHighlights")) material.SetFloat("_SpecularHighlights", 0f);
                    // In blackout, smoothness is capped at 0.12.
                    if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", Mathf.Min(0.12f, material.GetFloat("_Smoothness")));
                    material.EnableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
                    material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
                }
                else
                {
                    if (material.HasProperty("_EnvironmentReflections")) material.SetFloat("_EnvironmentReflections", 1f);
                    if (material.HasProperty("_SpecularHighlights")) material.SetFloat("_SpecularHighlights", 1f);
                    material.DisableKeyword("_ENVIRONMENTREFLECTIONS_OFF");
                    material.DisableKeyword("_SPECULARHIGHLIGHTS_OFF");
                }

                if (bumpMap && material.HasProperty("_BumpMap"))
                {
                    material.SetTexture("_BumpMap", bumpMap);
                    material.EnableKeyword("_NORMALMAP");
                }
                if (metallicMap && material.HasProperty("_MetallicGlossMap"))
                {
                    material.SetTexture("_MetallicGlossMap", metallicMap);
                    material.EnableKeyword("_METALLICSPECGLOSSMAP");
                }
                if (occlusionMap && material.HasProperty("_OcclusionMap"))
                {
                    material.SetTexture("_OcclusionMap", occlusionMap);
                    material.EnableKeyword("_OCCLUSIONMAP");
                }

                if (DisableSlenderEmission.Value)
                {
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                    if (material.HasProperty("_EmissionMap")) material.SetTexture("_EmissionMap", null);
                    material.DisableKeyword("_EMISSION");
                    material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
                }

                // Forces an opaque, non-clipped surface; a renderQueue of -1 uses the shader's own
                // queue.
                if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 0f);
                if (material.HasProperty("_AlphaClip")) material.SetFloat("_AlphaClip", 0f);
                material.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                material.DisableKeyword("_ALPHATEST_ON");
                material.renderQueue = -1;

                converted[source.GetInstanceID()] = material;
                materials[i] = material;
            }
            // The array from sharedMaterials is a copy, so the edited array must be assigned back.
            renderer.sharedMaterials = materials;
        }

        Logger.LogInfo("Custom Slender materials sanitized: " + converted.Count + " material(s), lit=" + ForceSlenderLitMaterials.Value + ", emissionOff=" + DisableSlenderEmission.Value + ", reflectionsOff=" + DisableSlenderEnvironmentReflections.Value + ", albedo=" + SlenderAlbedoMultiplier.Value.ToString("0.00"));
    }

    /// <summary>
    /// Scans loaded BepInEx plugins and returns true when the GUID, name and key, joined, with
    /// spaces, underscores and hyphens removed and lowercased, contain the text checked below.
    /// Errors are logged and count as not found.
    /// </summary>
    private bool DetectPitchBlackMod()
    {
        try
        {
            foreach (KeyValuePair<string, PluginInfo> entry in Chainloader.PluginInfos)
            {
                BepInPlugin metadata = entry.Value?.Metadata;
                string guid = metadata != null ? metadata.GUID : "";
                string name = metadata != null ? metadata.Name : "";
                string key = entry.Key ?? "";
                if ((guid + " " + name + " " + key).Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant().Contains("pitchblack"))
                    return true;
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Automatic Pitch Black detection failed safely: " + ex.GetBaseException().Message);
        }
        return false;
    }

    /// <summary>
    /// Returns whether blackout rendering applies: the plugin scan, refreshed at most every 2 s, in
    /// automatic mode; otherwise the manual FlashlightRevealMode setting. The decision is logged
    /// only when it changes.
    /// </summary>
    internal bool UseSlenderBlackoutRendering()
    {
        bool blackout;
        if (SlenderAutoLighting != null && SlenderAutoLighting.Value)
        {
            if (Time.unscaledTime >= nextSlenderLightingDetection)
            {
                nextSlenderLightingDetection = Time.unscaledTime + 2f;
                cachedPitchBlackDetected = DetectPitchBlackMod();
            }
            blackout = cachedPitchBlackDetected;
        }
        else
        {
            blackout = SlenderFlashlightRevealMode != null && SlenderFlashlightRevealMode.Value;
        }

        if (!lastReportedSlenderBlackoutMode.HasValue || lastReportedSlenderBlackoutMode.Value != blackout)
        {
            lastReportedSlenderBlackoutMode = blackout;
            Logger.LogInfo("Slender lighting mode: " + (blackout ? "BLACKOUT / flashlight reveal" : "NORMAL PEAK day-night lighting") + " | Auto=" + (SlenderAutoLighting != null && SlenderAutoLighting.Value) + " | PitchBlackDetected=" + cachedPitchBlackDetected);
        }
        return blackout;
    }

    /// <summary>
    /// Delegates beam coverage to the flashlight and returns 0 when it does not exist.
    /// </summary>
    internal float FlashlightExposureAt(Vector3 worldPoint)
    {
        if (flashlight == null) return 0f;
        return flashlight.BeamExposureAt(worldPoint);
    }

    /// <summary>
    /// Spawns one custom visual per Scoutmaster and places it with the configured offset, yaw and
    /// scale. It turns off the visual's physics and audio autoplay, fixes its materials and hands
    /// tracking to a SlenderVisualDriver. If anything throws, native renderers are re-enabled so
    /// the enemy stays visible.
    /// </summary>
    internal void AttachCustomVisual(Scoutmaster scout)
    {
        if (!EnableCustomSlender.Value || !slenderPrefab || !scout) return;

        int key = scout.GetInstanceID();
        // A destroyed visual still in the dictionary fails this check, so a new one is created.
        if (slenderVisuals.TryGetValue(key, out GameObject existing) && existing) return;

        // Native renderers are captured first so the driver can hide them and the catch can
        // restore them.
        Renderer[] nativeRenderers = scout.GetComponentsInChildren<Renderer>(true).Where(r => r).ToArray();
        try
        {
            GameObject visual = Instantiate(slenderPrefab);
            if (!visual) throw new Exception("Instantiate returned null");

            visual.name = "POTP_CustomSlenderVisual";
            visual.transform.position = scout.transform.position + Vector3.up * SlenderVisualYOffset.Value;
            visual.transform.rotation = scout.transform.rotation * Quaternion.Euler(0f, SlenderVisualYaw.Value, 0f);
            visual.transform.localScale = Vector3.one * SlenderVisualScale.Value;

            // Colliders and bodies are neutralized so the visual cannot collide or fall; physics
            // stays on the native Scoutmaster.
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            {
                if (collider) collider.enabled = false;
            }
            foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true))
            {
                if (!body) continue;
                body.detectCollisions = false;
                body.isKinematic = true;
            }
            foreach (AudioSource audio in visual.GetComponentsInChildren<AudioSource>(true))
            {
                if (!audio) continue;
                audio.Stop();
                audio.playOnAwake = false;
                audio.enabled = true;
            }

            FixSlenderMaterials(visual);

            Animator animator = visual.GetComponentInChildren<Animator>(true);
            if (animator)
            {
                animator.applyRootMotion = false;
                // CullUpdateTransforms skips bone updates while the model is offscreen.
                animator.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            }

            visual.AddComponent<SlenderVisualDriver>().Initialize(scout.transform, animator, nativeRenderers, HideNativeScoutmaster.Value);
            slenderVisuals[key] = visual;
            Logger.LogInfo("Custom Slender visual attached. Tracking " + nativeRenderers.Length + " native renderers. scale=" + SlenderVisualScale.Value.ToString("0.00") + " y=" + SlenderVisualYOffset.Value.ToString("0.00") + " yaw=" + SlenderVisualYaw.Value.ToString("0.0"));
        }
        catch (Exception ex)
        {
            foreach (Renderer renderer in nativeRenderers)
            {
                if (!renderer) continue;
                renderer.forceRenderingOff = false;
                renderer.enabled = true;
            }
            Logger.LogError("Custom Slender visual attach failed; native Scoutmaster visual retained. " + ex.GetBaseException().Message);
        }
    }

    private SlenderVisualDriver GetCustomVisualDriver(Scoutmaster scout)
    {
        if (!scout) return null;
        if (!slenderVisuals.TryGetValue(scout.GetInstanceID(), out GameObject visual) || !visual) return null;
        return visual.GetComponent<SlenderVisualDriver>();
    }

    private void UpdateCustomVisualMotion(Scoutmaster scout, bool runPreferred)
    {
        SlenderVisualDriver driver = GetCustomVisualDriver(scout);
        if (driver) driver.SetRunPreferred(runPreferred);
    }

    private void TriggerCustomVisualAttack(Scoutmaster scout)
    {
        SlenderVisualDriver driver = GetCustomVisualDriver(scout);
        if (driver) driver.TriggerAttack(0.45f);
    }

    private void UpdateCustomVisualHuntAudio(Scoutmaster scout, bool hunting)
    {
        SlenderVisualDriver driver = GetCustomVisualDriver(scout);
        if (driver) driver.SetHuntAudio(hunting);
    }

    /// <summary>
    /// Removes the dictionary entry before destroying, so a later AttachCustomVisual for the same
    /// Scoutmaster creates a fresh visual.
    /// </summary>
    internal void DetachCustomVisual(Scoutmaster scout)
    {
        if (!scout) return;
        int key = scout.GetInstanceID();
        if (slenderVisuals.TryGetValue(key, out GameObject visual))
        {
            slenderVisuals.Remove(key);
            if (visual) Destroy(visual);
        }
    }

    /// <summary>
    /// True only for a Scoutmaster whose first instantiation datum equals Guid, which StartEvent
    /// passes when spawning.
    /// </summary>
    internal bool IsOurEnemy(Scoutmaster s)
    {
        PhotonView view = s ? s.GetComponent<PhotonView>() : null;
        return view && view.InstantiationData != null && view.InstantiationData.Length != 0 && object.Equals(view.InstantiationData[0], Guid);
    }

    /// <summary>
    /// Decides whether the local camera is staring at the enemy during Watching, and stores a
    /// reason and dot product for the overlay. It requires a distance up to EffectDistance, a dot
    /// of at least the threshold (0.93 is about 21.6 degrees off center), and the enemy's head
    /// inside a central viewport box.
    /// </summary>
    internal bool WatchingGaze(out float distance)
    {
        distance = 0f;
        lastWatchDot = -1f;
        watchGazeReason = "inactive";
        try
        {
            if (!active || State.phase != "Watching")
            {
                watchGazeReason = "not-watching";
                return false;
            }

            Character local = Character.localCharacter;
            Camera camera = Camera.main;
            Scoutmaster enemy = ResolveEnemy();
            if (!Alive(local))
            {
                watchGazeReason = "no-local-player";
                return false;
            }
            if (!camera)
            {
                watchGazeReason = "no-camera";
                return false;
            }
            if (!enemy)
            {
                watchGazeReason = "no-enemy";
                return false;
            }

            // The head is approximated as 1.25 m above the enemy's origin.
            Vector3 head = enemy.transform.position + Vector3.up * 1.25f;
            Vector3 toHead = head - camera.transform.position;
            distance = toHead.magnitude;
            if (distance <= 0.01f)
            {
                watchGazeReason = "zero-distance";
                return false;
            }
            if (distance > WatchEffectDistance.Value)
            {
                watchGazeReason = "too-far";
                return false;
            }

            lastWatchDot = Vector3.Dot(camera.transform.forward, toHead / distance);
            if (lastWatchDot < WatchGazeThreshold.Value)
            {
                watchGazeReason = "off-center";
                return false;
            }

            Vector3 viewport = camera.WorldToViewportPoint(head);
            if (viewport.z <= 0f)
            {
                watchGazeReason = "behind-camera";
                return false;
            }
            // Central box: x from 0.18 to 0.82 and y from 0.15 to 0.85 of the viewport.
            if (viewport.x < 0.18f || viewport.x > 0.82f || viewport.y < 0.15f || viewport.y > 0.85f)
            {
                watchGazeReason = "outside-view";
                return false;
            }

            watchGazeReason = "YES";
            return true;
        }
        catch (Exception ex)
        {
            watchGazeReason = "ERR:" + ex.GetType().Name;
            if (Time.unscaledTime >= nextGazeErrorLog)
            {
                nextGazeErrorLog = Time.unscaledTime + 3f;
                Logger.LogError("WatchingGaze failed safely: " + ex);
            }
            return false;
        }
    }

    /// <summary>
    /// Finds by reflection the first AdjustStatus overload whose first parameter is an enum and
    /// second a float, then passes Drowsy and the amount. Extra parameters get false for bools,
    /// their declared default, or a zero value. A warning is logged when no overload matches.
    /// </summary>
    private static void AddDrowsyCompat(CharacterAfflictions afflictions, float amount)
    {
        if (afflictions == null || amount <= 0f) return;

        try
        {
            foreach (MethodInfo method in typeof(CharacterAfflictions).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (method.Name != "AdjustStatus") continue;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length < 2 || !parameters[0].ParameterType.IsEnum || parameters[1].ParameterType != typeof(float)) continue;

                object[] args = new object[parameters.Length];
                // Drowsy is converted through its integer value, so it matches whichever enum type
                // the overload declares.
                args[0] = Enum.ToObject(parameters[0].ParameterType, (int)CharacterAfflictions.STATUSTYPE.Drowsy);
                args[1] = amount;
                for (int i = 2; i < parameters.Length; i++)
                {
                    if (parameters[i].ParameterType == typeof(bool)) args[i] = false;
                    else if (parameters[i].HasDefaultValue) args[i] = parameters[i].DefaultValue;
                    else if (parameters[i].ParameterType.IsValueType) args[i] = Activator.CreateInstance(parameters[i].ParameterType);
                    else args[i] = null;
                }
                method.Invoke(afflictions, args);
                return;
            }
            Instance?.InternalWarn("Watching gaze: PEAK AdjustStatus method was not found; gaze drowsiness skipped.");
        }
        catch (Exception ex)
        {
            Instance?.InternalWarn("Watching gaze drowsiness failed: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Reads Drowsy through a GetCurrentStatus that takes one enum; -1 means it could not be read,
    /// which the overlay shows as "?".
    /// </summary>
    private static float ReadDrowsyCompat(CharacterAfflictions afflictions)
    {
        if (afflictions == null) return -1f;

        try
        {
            foreach (MethodInfo method in typeof(CharacterAfflictions).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                if (method.Name != "GetCurrentStatus") continue;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length == 1 && parameters[0].ParameterType.IsEnum)
                {
                    object status = Enum.ToObject(parameters[0].ParameterType, (int)CharacterAfflictions.STATUSTYPE.Drowsy);
                    object result = method.Invoke(afflictions, new[] { status });
                    if (result is float value) return value;
                }
            }
        }
        catch
        {
        }
        return -1f;
    }

    /// <summary>
    /// Accumulates drowsiness while the gaze holds and applies it in chunks. At 0.08 per second and
    /// 60 fps, each frame adds about 0.0013, so a call of about 0.01 goes out roughly every 8
    /// frames. Losing the gaze discards the remainder.
    /// </summary>
    private void UpdateWatchGazeEffects()
    {
        if (!EnableWatchDrowsy.Value || State.phase != "Watching" || !WatchingGaze(out _))
        {
            watchDrowsyPending = 0f;
            return;
        }

        Character local = Character.localCharacter;
        if (!Alive(local) || local.refs == null || local.refs.afflictions == null) return;

        watchDrowsyPending += WatchDrowsyPerSecond.Value * Time.deltaTime;
        if (watchDrowsyPending < 0.01f) return;

        float amount = watchDrowsyPending;
        watchDrowsyPending = 0f;
        AddDrowsyCompat(local.refs.afflictions, amount);
    }

    /// <summary>
    /// One failure turns gaze effects off until a flag reset, so the rest of Update keeps running.
    /// </summary>
    private void SafeUpdateWatchGazeEffects()
    {
        if (watchEffectFaulted) return;
        try
        {
            UpdateWatchGazeEffects();
        }
        catch (Exception ex)
        {
            watchEffectFaulted = true;
            watchDrowsyPending = 0f;
            Logger.LogError("WATCH gaze effects disabled for this encounter so core mod logic can continue: " + ex.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Pages divided by PagesPerBiome and clamped to 0–1; the divisor is at least 1.
    /// </summary>
    private float HuntThreat01()
    {
        int max = Mathf.Max(1, PageCount.Value);
        return Mathf.Clamp01(State.pages / (float)max);
    }

    /// <summary>
    /// The squared threat keeps early pages slow: 12 of 24 pages is 0.5, squared 0.25, giving
    /// Lerp(1, 2, 0.25) = 1.25 with the default maximum.
    /// </summary>
    private float CurrentHuntRunSpeed()
    {
        float threat = HuntThreat01();
        return Mathf.Lerp(1f, HuntMaxRunSpeed.Value, threat * threat);
    }

    private float CurrentHuntClimbSpeed()
    {
        float threat = HuntThreat01();
        return Mathf.Lerp(1f, HuntMaxClimbSpeed.Value, threat * threat);
    }

    /// <summary>
    /// Tries parameterless death methods in the listed order, then RPCA_SetDead(true). The first
    /// one found and invoked without throwing counts as success; false means none worked.
    /// </summary>
    private bool KillCharacterCompat(Character target)
    {
        if (!target) return false;

        foreach (string name in new[] { "DieInstantly", "DieInstantlyLocal", "KillImmediately", "RPCA_Die" })
        {
            try
            {
                MethodInfo method = AccessTools.Method(typeof(Character), name, Type.EmptyTypes);
                if (method == null) continue;
                method.Invoke(target, null);
                Logger.LogInfo("Slender fatal contact used Character." + name + "().");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Character." + name + " fatal-contact attempt failed safely: " + ex.GetBaseException().Message);
            }
        }

        try
        {
            MethodInfo setDead = AccessTools.Method(typeof(Character), "RPCA_SetDead", new[] { typeof(bool) });
            if (setDead != null)
            {
                setDead.Invoke(target, new object[] { true });
                Logger.LogInfo("Slender fatal contact used Character.RPCA_SetDead(true).");
                return true;
            }
        }
        catch (Exception ex)
        {
            Logger.LogWarning("Character.RPCA_SetDead fatal-contact attempt failed safely: " + ex.GetBaseException().Message);
        }
        return false;
    }

    /// <summary>
    /// Decides whether a catch kills. Under FirstKnockoutThenKill the first catch of each actor in
    /// a segment records mercy and returns false, and later catches return true, so call it once
    /// per contact.
    /// </summary>
    private bool FatalContactFor(Character target)
    {
        switch (HuntContactOutcome.Value)
        {
            case SlenderContactOutcome.AlwaysKill:
                return true;
            case SlenderContactOutcome.FirstKnockoutThenKill:
                // Without a character view, the local actor number is used as the key.
                int actor = target && target.photonView ? target.photonView.OwnerActorNr : PhotonNetwork.LocalPlayer.ActorNumber;
                if (mercyUsedThisSegment.Contains(actor)) return true;
                mercyUsedThisSegment.Add(actor);
                return false;
            default:
                return false;
        }
    }

    /// <summary>
    /// Applies the contact result 0.42 s after the attack starts, within the 0.45 s attack window
    /// set on the visual, and only if the hunt is still running. The local target is handled here;
    /// a remote target gets a down or kill message sent to its owner. The encounter then ends.
    /// </summary>
    private System.Collections.IEnumerator FinishContactAttack(Character target)
    {
        yield return new WaitForSeconds(0.42f);
        if (!active || State.phase != "Hunt") yield break;

        if (target && Alive(target))
        {
            bool fatal = FatalContactFor(target);
            if (target.IsLocal)
            {
                if (fatal)
                {
                    if (!KillCharacterCompat(target))
                    {
                        Logger.LogWarning("Slender fatal contact fell back to knockout because PEAK's death API could not be resolved.");
                        target.PassOutInstantly();
                    }
                }
                else
                {
                    target.PassOutInstantly();
                }
            }
            else if (target.photonView)
            {
                Send(new Message { kind = fatal ? "kill" : "down", run = State.run, id = target.photonView.ViewID }, ReceiverGroup.Others, target.photonView.OwnerActorNr);
            }
            Log("Slender contact: actor " + (target.photonView ? target.photonView.OwnerActorNr : 0) + (fatal ? " KILLED." : " knocked out."));
        }
        EndEvent();
    }

    /// <summary>
    /// Host-side per-frame steering of this plugin's Scoutmaster, called with the instance being
    /// updated. It resets input and faces the target. In Watching it only recomputes movement, so
    /// the enemy stands and stares. In Hunt it sets speed, sprint, audio and pose, checks contact,
    /// and walks or climbs toward the target; every 3 s it warps the enemy if stuck.
    /// </summary>
    internal void EnemyUpdate(Scoutmaster s)
    {
        if (!Host || !active || !s) return;

        Scoutmaster enemy = ResolveEnemy();
        // Any other Scoutmaster passes through untouched.
        if (!enemy || enemy != s) return;

        Character target = ResolveTarget();
        Character self = s.GetComponent<Character>();
        if (!target || !self)
        {
            EndEvent();
            return;
        }
        if (self.data == null || self.input == null || self.refs == null || !self.refs.movement) return;

        // The game's Scoutmaster and Character methods are reached through AccessTools and looked
        // up again on every call.
        AccessTools.Method(typeof(Scoutmaster), "ResetInput").Invoke(s, null);
        AccessTools.Method(typeof(Scoutmaster), "LookAt").Invoke(s, new object[] { target.Center });
        AccessTools.Method(typeof(Character), "RecalculateLookDirections").Invoke(self, null);

        if (State.phase != "Hunt")
        {
            UpdateCustomVisualMotion(s, false);
            UpdateCustomVisualHuntAudio(s, false);
            AccessTools.Method(typeof(Character), "CalculateWorldMovementDir").Invoke(self, null);
            return;
        }

        float distance = Vector3.Distance(self.Center, target.Center);
        float runSpeed = CurrentHuntRunSpeed();
        float climbSpeed = CurrentHuntClimbSpeed();
        if (self.refs.movement) self.refs.movement.movementModifier = runSpeed;
        if (self.refs.climbing) self.refs.climbing.climbSpeedMod = climbSpeed;
        // Sprint is held once pages reach ForceSprintAtPages, 6 by default.
        self.input.sprintIsPressed = State.pages >= HuntSprintAtPages.Value;
        UpdateCustomVisualMotion(s, self.input.sprintIsPressed && !self.data.isClimbingAnything);
        UpdateCustomVisualHuntAudio(s, true);

        // Contact needs the grace time to have passed, a distance under 1.7 m and clear sight from
        // the enemy's head to the target.
        if (Time.time >= attackGrace && distance < 1.7f && World.ClearSight(self.Head, target.Center))
        {
            int targetKey = target.photonView && target.photonView.ViewID != 0 ? target.photonView.ViewID : target.GetInstanceID();
            // knocked.Add is false for a repeat, so each target is caught once per encounter; the
            // higher serial tells clients to play the attack.
            if (knocked.Add(targetKey))
            {
                State.attackSerial++;
                TriggerCustomVisualAttack(s);
                Publish();
                StartCoroutine(FinishContactAttack(target));
            }
            return;
        }

        if (self.data.isClimbingAnything)
        {
            AccessTools.Method(typeof(Scoutmaster), "ClimbTowards").Invoke(s, new object[] { target.Center, 1f });
        }
        else
        {
            AccessTools.Method(typeof(Scoutmaster), "WalkTowards").Invoke(s, new object[] { target.Center, 1f });
            // Within 4 m on the ground, forward input is forced to 0.85 so the enemy keeps closing
            // in.
            if (distance < 4f) self.input.movementInput = new Vector2(0f, 0.85f);
        }
        AccessTools.Method(typeof(Character), "RecalculateLookDirections").Invoke(self, null);
        AccessTools.Method(typeof(Character), "CalculateWorldMovementDir").Invoke(self, null);

        // Every 3 s: moving less than 1 m, a height gap over 6 m or a distance over 35 m warps the
        // enemy near the target for all clients, followed by 2 s of contact grace.
        if (Time.time >= moveCheck)
        {
            float moved = Vector3.Distance(lastEnemyPosition, self.Center);
            bool stuck = moved < 1f;
            bool heightGap = Math.Abs(target.Center.y - self.Center.y) > 6f;
            moveCheck = Time.time + 3f;
            lastEnemyPosition = self.Center;

            huntDiagnostic = "distance=" + distance.ToString("0.0") + "m moved=" + moved.ToString("0.0") + "m speed=" + runSpeed.ToString("0.00") + "x climbSpeed=" + climbSpeed.ToString("0.00") + "x sprint=" + self.input.sprintIsPressed + " input=" + self.input.movementInput + " world=" + self.data.worldMovementInput_Grounded + " owner=" + self.photonView.IsMine + " climb=" + self.data.isClimbingAnything;
            Logger.LogInfo("HUNT " + huntDiagnostic);

            if (stuck || heightGap || distance > 35f)
            {
                if (World.HuntGround(target.Center, out Vector3 recovery))
                {
                    self.photonView.RPC("WarpPlayerRPC", RpcTarget.All, recovery, false);
                    attackGrace = Time.time + 2f;
                    lastEnemyPosition = recovery;
                    Logger.LogInfo("HUNT recovery: repositioned; contact grace 2 seconds.");
                    return;
                }
                Logger.LogWarning("HUNT recovery: no suitable nearby surface; retry in 3 seconds.");
            }
        }
    }

    /// <summary>
    /// Host-side encounter spawn. It targets the last collector if alive, else a random living
    /// player. A hunt happens when forced, or when pages reach HuntsStartAtPages and a roll
    /// succeeds with probability min(0.8, 0.25 + 0.04 × pages), for example 0.45 at 5 pages.
    /// </summary>
    private void StartEvent(bool forceHunt, bool forceWatch = false)
    {
        if (!Host || !active || ResolveEnemy()) return;

        watchEffectFaulted = false;
        watchDrowsyPending = 0f;

        Character[] candidates = Character.AllCharacters.Where(Alive).ToArray();
        // With nobody alive, the next try comes in 10 s.
        if (candidates.Length == 0)
        {
            eventAt = Time.time + 10f;
            return;
        }

        Character target = null;
        if (State.lastCollector != 0)
            target = candidates.FirstOrDefault(c => c.photonView && c.photonView.OwnerActorNr == State.lastCollector);
        if (!target) target = candidates[UnityEngine.Random.Range(0, candidates.Length)];

        bool hunt = forceHunt || !forceWatch && State.pages >= HuntAt.Value && UnityEngine.Random.value < Mathf.Min(0.8f, 0.25f + State.pages * 0.04f);

        Vector3 spawn;
        // Hunts spawn on HuntGround near the target, while Watching spawns 14–28 m away; no
        // surface means a retry in 5 s.
        bool found = hunt ? World.HuntGround(target.Center, out spawn) : World.GroundNear(target.Center, 14f, 28f, null, out spawn, 24);
        if (!found)
        {
            eventAt = Time.time + 5f;
            Log("No suitable event surface; retrying shortly.");
            return;
        }

        try
        {
            // Passing Guid as instantiation data is what lets IsOurEnemy recognise this enemy
            // later.
            GameObject enemyObject = PhotonNetwork.InstantiateRoomObject("Character_Scoutmaster", spawn, Quaternion.identity, 0, new object[] { Guid });
            enemyObject.GetComponent<Character>().data.spawnPoint = enemyObject.transform;
            moveCheck = Time.time + 3f;
            attackGrace = Time.time + 2f;
            lastEnemyPosition = spawn;

            PhotonView view = enemyObject.GetComponent<PhotonView>();
            localEnemy = enemyObject.GetComponent<Scoutmaster>();
            localTarget = target;
            State.enemy = view ? view.ViewID : 0;
            State.target = target.photonView ? target.photonView.ViewID : 0;
            State.phase = hunt ? "Hunt" : "Watching";
            knocked.Clear();

            if (State.enemy == 0)
                Logger.LogInfo("Encounter spawned with Photon ViewID 0; using local OfflineMode enemy reference.");

            // Hunts last 15 s plus one per page, capped at 30 (10 pages give 25 s); Watching lasts
            // 7 s.
            eventEnd = Time.time + (hunt ? Mathf.Min(30, 15 + State.pages) : 7);
            Log(State.phase + " event started; target actor=" + (target.photonView ? target.photonView.OwnerActorNr : 0) + " last collector=" + State.lastCollector + ".");
            Publish();
        }
        catch (Exception ex)
        {
            // A spawn failure clears the references and backs off for 30 s.
            Logger.LogError(ex);
            localEnemy = null;
            localTarget = null;
            State.enemy = 0;
            eventAt = Time.time + 30f;
            notice = "Scoutmaster spawn failed. Send LogOutput.log.";
        }
    }

    /// <summary>
    /// Destroys the enemy only if it carries this plugin's tag, and always clears both references
    /// and both state IDs.
    /// </summary>
    private void DestroyEnemy()
    {
        Scoutmaster enemy = ResolveEnemy();
        if (enemy && IsOurEnemy(enemy)) DestroyEnemyObject(enemy.gameObject);
        localEnemy = null;
        localTarget = null;
        State.enemy = 0;
        State.target = 0;
    }

    /// <summary>
    /// Removes the enemy, enters Cooldown, schedules the next encounter and publishes the change.
    /// </summary>
    private void EndEvent()
    {
        watchEffectFaulted = false;
        watchDrowsyPending = 0f;
        DestroyEnemy();
        State.phase = "Cooldown";

        // Example with defaults: at 5 pages the reduction is 5, so the range is 15–31 s; at 20
        // pages it falls to the floor, giving 10–14 s.
        float reduction = Mathf.Max(0, State.pages - 1) * EventCooldownReductionPerPage.Value;
        float min = Mathf.Max(EventCooldownFloor.Value, EventCooldownMin.Value - reduction);
        float max = Mathf.Max(min + 4f, Mathf.Max(EventCooldownFloor.Value + 4f, EventCooldownMax.Value - reduction));
        eventAt = Time.time + UnityEngine.Random.Range(min, max);

        if (VerboseNetworkLogging.Value)
            Logger.LogInfo("Encounter cooldown " + min.ToString("0.0") + "-" + max.ToString("0.0") + "s at pages=" + State.pages);
        Publish();
    }

    /// <summary>
    /// Scales a local regeneration amount by 1 + owned pages × bonus, so 3 pages at 0.02 give 1.06;
    /// other characters and inactive states pass the amount through unchanged.
    /// </summary>
    internal float Regen(float amount, Character c)
    {
        if (!active || !Alive(c) || !c.IsLocal || !PhotonNetwork.InRoom) return amount;
        return amount * (1f + State.Owned(PhotonNetwork.LocalPlayer.ActorNumber) * State.bonusPerPage);
    }

    private void Keys()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return;
        // The debug keys below work only on the host.
        if (!Host) return;

        if (keyboard.f7Key.wasPressedThisFrame)
        {
            // Clearing the attempt counter lifts the 120-call cap for this segment before seeding
            // again.
            attempts.Remove((int)MapHandler.CurrentSegmentNumber);
            SeedPages((int)MapHandler.CurrentSegmentNumber);
        }

        if (keyboard.f8Key.wasPressedThisFrame)
        {
            int id = State.worldPages.Count + 1;
            if (id <= StateWire.MaxPages)
            {
                // Segment -999 never matches a real segment, so the granted page counts but is
                // never drawn or picked by LookingAt.
                State.worldPages.Add(new Page { id = id, segment = -999, position = Character.localCharacter.Center });
                State.Collect(id, PhotonNetwork.LocalPlayer.ActorNumber);
                eventAt = Time.time + 3f;
                Log("DEBUG page grant: " + State.pages);
                Publish();
            }
        }

        if (keyboard.f9Key.wasPressedThisFrame) StartEvent(false, true);
        if (keyboard.f10Key.wasPressedThisFrame) StartEvent(true);

        if (keyboard.f11Key.wasPressedThisFrame)
        {
            // F11 restarts the run from scratch.
            DestroyEnemy();
            ClearLocal();
            Begin();
        }
    }

    /// <summary>
    /// Hides the prompt outside a climb. With ShowDebugText on it draws status lines, plus
    /// encounter timing, distance and gaze or hunt details when debug keys are on.
    /// </summary>
    private void OnGUI()
    {
        if (!InClimb())
        {
            pagePrompt?.SetVisible(false);
            return;
        }

        if (ShowDebugText.Value)
        {
            string roomState = "NO";
            if (PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RoomStateKey, out object raw))
                roomState = raw is string json ? "YES(" + json.Length + "b)" : "YES(non-string)";

            GUI.Label(new Rect(16f, 68f, 1600f, 25f),
                "POTP MP " + NetworkBuild + " | Actor " + PhotonNetwork.LocalPlayer.ActorNumber +
                " | Master " + PhotonNetwork.MasterClient.ActorNumber +
                " | " + (Host ? "HOST" : "CLIENT") +
                " | InClimb " + InClimb() +
                " | Active " + active +
                " | RoomState " + roomState +
                " | Rev " + State.revision +
                " | WorldPages " + (State.worldPages == null ? -1 : State.worldPages.Count) +
                " | LastSync " + (lastSnapshot <= 0f ? "never" : (Time.unscaledTime - lastSnapshot).ToString("0.0") + "s"));

            int currentSegment = (int)MapHandler.CurrentSegmentNumber;
            int biomePages = active ? State.worldPages.Count(p => p.segment == currentSegment) : 0;
            GUI.Label(new Rect(16f, 16f, 1050f, 25f),
                "Pages of the Peak 0.1.1 — " + (active
                    ? "Pages: " + State.pages + "/" + PageCount.Value + " | " + State.phase +
                      " | Your regen +" + (State.Owned(PhotonNetwork.LocalPlayer.ActorNumber) * State.bonusPerPage * 100f).ToString("0") + "%" +
                      (DebugKeys.Value ? " | Biome pages " + biomePages + "/" + PageCount.Value : "")
                    : notice));

            if (active && DebugKeys.Value && (State.phase == "Watching" || State.phase == "Hunt"))
            {
                Scoutmaster enemy = ResolveEnemy();
                Character enemyCharacter = enemy ? enemy.GetComponent<Character>() : null;
                float enemyDistance = enemyCharacter && Character.localCharacter ? Vector3.Distance(enemyCharacter.Center, Character.localCharacter.Center) : 0f;

                bool gazing;
                try
                {
                    gazing = State.phase == "Watching" && WatchingGaze(out _);
                }
                catch
                {
                    gazing = false;
                }

                float drowsy = -1f;
                Character local = Character.localCharacter;
                if (local && local.refs != null && local.refs.afflictions != null)
                    drowsy = ReadDrowsyCompat(local.refs.afflictions);

                GUI.Label(new Rect(16f, 42f, 1500f, 25f),
                    "Encounter remaining: " + Mathf.Max(0f, eventEnd - Time.time).ToString("0.0") +
                    "s | Enemy: " + enemyDistance.ToString("0.0") + "m" +
                    (State.phase == "Watching"
                        ? " | Gaze: " + (gazing ? "YES" : "NO") + " (" + watchGazeReason + ", dot " + lastWatchDot.ToString("0.000") + ") | Drowsy: " + (drowsy < 0f ? "?" : drowsy.ToString("0.000"))
                        : " | Hunt speed: " + CurrentHuntRunSpeed().ToString("0.00") + "x | Climb: " + CurrentHuntClimbSpeed().ToString("0.00") + "x | Sprint: " + (State.pages >= HuntSprintAtPages.Value ? "YES" : "NO")) +
                    " | ViewID: " + State.enemy + (localEnemy && State.enemy == 0 ? " (local/offline)" : ""));
            }
        }

        // The static overlay is drawn during Watching whenever it is enabled, independent of the
        // debug text.
        if (active && State.phase == "Watching" && EnableStatic.Value) world.DrawStatic(State);
    }
}
