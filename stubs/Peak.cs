// Stand-in for PEAK's game classes (global namespace): characters that walk, climb, regenerate
// stamina, pass out and die; the Scoutmaster enemy with its stock AI; afflictions; the GUI manager's
// drowsy screen effect; the map with its segments and campfires; items and spawners.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

[Serializable]
public class CharacterData
{
    public bool dead, passedOut, isClimbingAnything;
    public Transform spawnPoint;
    public Vector2 lookValues;
    public Vector3 lookDirection_Flat = Vector3.forward, lookDirection_Right = Vector3.right;
    public Vector3 worldMovementInput_Grounded;
    public float passedOutUntil;
}

[Serializable]
public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterMovement movement;
    public CharacterClimbing climbing;
}

[Serializable]
public class CharacterInput
{
    public bool sprintIsPressed;
    public Vector2 movementInput;
}

public class CharacterMovement : MonoBehaviour
{
    public float movementModifier = 1f;
}

public class CharacterClimbing : MonoBehaviour
{
    public float climbSpeedMod = 1f;
}

public class Character : MonoBehaviourPun
{
    public const float WalkSpeed = 3f, SprintFactor = 1.6f, ClimbSpeed = 1.5f, RegenPerSecond = 0.25f, PassOutSeconds = 10f;
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public CharacterInput input = new CharacterInput();
    public bool isBot, isScoutmaster, isZombie, inAirport;
    public float stamina = 1f, maxStamina = 1f;

    public bool IsInitialized { get; private set; }
    public bool IsGhost => false;
    public bool IsLocal => photonView && photonView.IsMine;
    public Vector3 Center => transform.position + Vector3.up;
    public Vector3 Head => transform.position + Vector3.up * 1.6f;

    void Awake()
    {
        AllCharacters.Add(this);
        IsInitialized = true;
    }

    void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    public void AddStamina(float amount) { stamina = Mathf.Min(maxStamina, stamina + amount); }

    // Natural regen and coming round after a knockout.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void UpdateVariablesFixed()
    {
        if (data.dead) return;
        if (data.passedOut)
        {
            if (Time.time >= data.passedOutUntil) data.passedOut = false;
            return;
        }
        if (!input.sprintIsPressed) AddStamina(RegenPerSecond * Time.fixedDeltaTime);
    }

    void RecalculateLookDirections()
    {
        float yaw = data.lookValues.x * Mathf.PI / 180f;
        data.lookDirection_Flat = new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
        data.lookDirection_Right = new Vector3(Mathf.Cos(yaw), 0f, -Mathf.Sin(yaw));
    }

    void CalculateWorldMovementDir()
    {
        data.worldMovementInput_Grounded = data.lookDirection_Flat * input.movementInput.y + data.lookDirection_Right * input.movementInput.x;
    }

    void FixedUpdate()
    {
        UpdateVariablesFixed();
        if (data.dead || data.passedOut) return;
        float dt = Time.fixedDeltaTime;
        Vector3 move = data.worldMovementInput_Grounded;
        if (data.isClimbingAnything)
        {
            transform.position += (Vector3.up * input.movementInput.y + data.lookDirection_Right * input.movementInput.x) * ClimbSpeed * refs.climbing.climbSpeedMod * dt;
            // Over the top: the way ahead is clear, so it stands on what it climbed.
            if (Blocked(transform.position + Vector3.up * 0.5f, data.lookDirection_Flat)) return;
            data.isClimbingAnything = false;
            transform.position = Ground(transform.position + data.lookDirection_Flat);
            return;
        }
        if (move.sqrMagnitude < 1e-6f) return;
        Vector3 step = move * WalkSpeed * (refs.movement ? refs.movement.movementModifier : 1f) * (input.sprintIsPressed ? SprintFactor : 1f) * dt;
        transform.rotation = Quaternion.LookRotation(new Vector3(move.x, 0f, move.z), Vector3.up);
        // Something taller than a step is in the way: it starts climbing it.
        if (Blocked(transform.position + Vector3.up * 0.5f, step)) data.isClimbingAnything = true;
        else transform.position = Ground(transform.position + step);
    }

    // The point with its height on the first surface below (characters aside).
    static Vector3 Ground(Vector3 point)
    {
        foreach (RaycastHit hit in Physics.RaycastAll(point + Vector3.up * 1.2f, Vector3.down, 3f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (hit.collider.GetComponentInParent<Character>()) continue;
            point.y = hit.point.y;
            break;
        }
        return point;
    }

    bool Blocked(Vector3 knee, Vector3 step) => Physics.RaycastAll(knee, step, step.magnitude + 0.3f, ~0, QueryTriggerInteraction.Ignore)
        .Any(h => !h.collider.GetComponentInParent<Character>() && !h.collider.GetComponentInParent<Item>());

    public void PassOutInstantly()
    {
        data.passedOut = true;
        data.passedOutUntil = Time.time + PassOutSeconds;
    }

    public void DieInstantly() { data.dead = true; }

    [PunRPC]
    public void WarpPlayerRPC(Vector3 position, bool poof) { transform.position = position; }
}

public class Scoutmaster : MonoBehaviour
{
    public static List<Scoutmaster> AllScoutmasters = new List<Scoutmaster>();
    public Material mat;
    Character character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        character = GetComponent<Character>();
        AllScoutmasters.Add(this);
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true)) r.sharedMaterial = mat;
    }

    Character Nearest() => Character.AllCharacters.Where(c => c && !c.isScoutmaster && !c.data.dead)
        .OrderBy(c => Vector3.Distance(c.Center, character.Center)).FirstOrDefault();

    // Stock AI: walks at the nearest player, sprinting while far.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        ResetInput();
        Character target = Nearest();
        if (!target) return;
        LookAt(target.Center);
        float distance = Vector3.Distance(target.Center, character.Center);
        if (distance > 1.5f) WalkTowards(target.Center, 1f);
        character.input.sprintIsPressed = distance > 15f;
        AccessCharacter("RecalculateLookDirections");
        AccessCharacter("CalculateWorldMovementDir");
    }

    // Stock AI: a Scoutmaster left far behind reappears 10 m from the nearest player.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void FixedUpdate()
    {
        Character target = Nearest();
        Vector3 away = target ? character.transform.position - target.transform.position : Vector3.zero;
        if (away.magnitude > 40f) character.transform.position = target.transform.position + new Vector3(away.x, 0f, away.z).normalized * 10f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnDestroy() { AllScoutmasters.Remove(this); }

    void AccessCharacter(string method) => typeof(Character).GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(character, null);

    void ResetInput()
    {
        character.input.movementInput = Vector2.zero;
        character.input.sprintIsPressed = false;
    }

    void LookAt(Vector3 point)
    {
        Vector3 d = point - character.Head;
        float flat = new Vector2(d.x, d.z).magnitude;
        character.data.lookValues = new Vector2((float)(Math.Atan2(d.x, d.z) * 180 / Math.PI), (float)(Math.Atan2(d.y, flat) * 180 / Math.PI));
    }

    void WalkTowards(Vector3 point, float speed)
    {
        LookAt(point);
        character.input.movementInput = new Vector2(0f, speed);
    }

    void ClimbTowards(Vector3 point, float speed)
    {
        LookAt(point);
        character.input.movementInput = new Vector2(0f, Mathf.Clamp(point.y - character.Center.y, -1f, 1f) * speed);
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    // Drowsy keeps its number in PEAK, 6.
    public enum STATUSTYPE { Injury, Drowsy = 6 }
    public float[] currentStatuses = new float[7];

    public void AdjustStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp01(currentStatuses[(int)statusType] + amount);
    }

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];
}

// A full-screen effect; shown while its intensity is above zero.
public class ScreenVFX : MonoBehaviour
{
    public float intensity;
    public void Play(float amount) { intensity = amount; }
    public void Disable() { intensity = 0f; }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public bool photosensitivity;
    public ScreenVFX drowsyFX;

    void Awake() { instance = this; }

    void Update() { DrowsyFX(); }

    // Shows the sleepy screen effect while the local player is drowsy.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DrowsyFX()
    {
        Character local = Character.localCharacter;
        float drowsy = local && local.refs.afflictions ? local.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Drowsy) : 0f;
        if (drowsy > 0f) drowsyFX.Play(drowsy);
        else drowsyFX.Disable();
    }

    void OnGUI()
    {
        if (drowsyFX && drowsyFX.intensity > 0f) GUI.Label(new Rect(0, 0, Screen.width, Screen.height), "[drowsy screen effect " + drowsyFX.intensity.ToString("0.00") + "]");
    }
}

public enum Segment { Beach }

[Serializable]
public class MapSegment
{
    public GameObject segmentParent;
    public GameObject segmentCampfire;
}

public class MapHandler : MonoBehaviour
{
    public static MapHandler Instance;
    public MapSegment[] segments = Array.Empty<MapSegment>();
    public int currentSegment;

    void Awake() { Instance = this; }

    public static bool ExistsAndInitialized => Instance && Instance.segments.Length > 0;
    public static Segment CurrentSegmentNumber => (Segment)(Instance ? Instance.currentSegment : 0);
    public static MapSegment CurrentMapSegment => Instance ? Instance.segments[Instance.currentSegment] : null;
    public static Campfire CurrentCampfire => CurrentMapSegment?.segmentCampfire ? CurrentMapSegment.segmentCampfire.GetComponent<Campfire>() : null;

    public void GoToSegment(int segment) { currentSegment = Mathf.Max(0, Math.Min(segment, segments.Length - 1)); }
}

public class Item : MonoBehaviour { }

public class ItemActionBase : MonoBehaviour { }

public class Spawner : MonoBehaviour
{
    public List<Transform> spawnSpots = new List<Transform>();
}

public class SingleItemSpawner : MonoBehaviour { }

public class Campfire : MonoBehaviour { }
