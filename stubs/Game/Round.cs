/*
 * Stand-in for the game's round, ship and players, each doing the game's part plainly: routing,
 * landing and taking off over a few seconds, the door, lights, teleporters (with a cooldown), the
 * start lever, the radar and its cameras, the TV, firing the crew with its cutscene and a new run,
 * and the players. What a player would see happen is written to the engine's log.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public enum LevelWeatherType
{
    None = -1,
    DustClouds,
    Rainy,
    Stormy,
    Foggy,
    Flooded,
    Eclipsed,
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public int levelID;
    public string riskLevel;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
}

public class EndOfGameStats
{
    public int daysSpent;
    public int scrapValueCollected;
    public int deaths;
    public int allStepsTaken;
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance;

    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public float companyBuyingRate = 0.3f;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool travellingToNewLevel;
    public bool shipIsLeaving;
    public bool shipDoorsEnabled;
    public bool hangarDoorsClosed = true;
    public bool isChallengeFile;
    public bool firingPlayersCutsceneRunning;
    public EndOfGameStats gameStats = new EndOfGameStats();
    public ManualCameraRenderer mapScreen;
    public ShipLights shipRoomLights;

    private void Awake() => Instance = this;

    public void ChangeLevel(int levelID)
    {
        if (inShipPhase && !travellingToNewLevel)
        {
            currentLevel = Array.Find(levels, level => level.levelID == levelID);
            StartCoroutine(Travel());
        }
    }

    private IEnumerator Travel()
    {
        travellingToNewLevel = true;
        Debug.Log("Routing to " + currentLevel.PlanetName);
        yield return new WaitForSeconds(3f);
        travellingToNewLevel = false;
        Debug.Log("In orbit of " + currentLevel.PlanetName);
    }

    /// <summary>The lever pulled in orbit: the ship lands on the current moon.</summary>
    public void StartGame()
    {
        inShipPhase = false;
        GameNetworkManager.Instance.gameHasStarted = true;
        StartCoroutine(Land());
    }

    private IEnumerator Land()
    {
        Debug.Log("Landing on " + currentLevel.PlanetName);
        yield return new WaitForSeconds(3f);
        shipHasLanded = true;
        shipDoorsEnabled = true;
        Debug.Log("Landed on " + currentLevel.PlanetName);
    }

    /// <summary>The lever pulled on a moon: the ship takes off to orbit.</summary>
    public void ShipLeave()
    {
        shipHasLanded = false;
        shipIsLeaving = true;
        hangarDoorsClosed = true;
        StartCoroutine(TakeOff());
    }

    private IEnumerator TakeOff()
    {
        Debug.Log("Taking off from " + currentLevel.PlanetName);
        yield return new WaitForSeconds(3f);
        shipIsLeaving = false;
        shipDoorsEnabled = false;
        inShipPhase = true;
        Debug.Log("In orbit of " + currentLevel.PlanetName);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FirePlayersAfterDeadline(int[] endGameStats, bool abridgedVersion)
    {
        firingPlayersCutsceneRunning = true;
        StartCoroutine(playersFiredGameOver(abridgedVersion));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private IEnumerator playersFiredGameOver(bool abridgedVersion)
    {
        Debug.Log("The crew is fired");
        HUDManager.Instance.UIAudio.isPlaying = true;
        yield return new WaitForSeconds(3f);
        yield return new WaitForSecondsRealtime(4f);
        gameStats = new EndOfGameStats();
        foreach (PlayerControllerB player in FindObjectsOfType<PlayerControllerB>())
        {
            player.isPlayerDead = false;
            player.isInHangarShipRoom = true;
        }
        inShipPhase = true;
        shipHasLanded = false;
        shipDoorsEnabled = false;
        hangarDoorsClosed = true;
        firingPlayersCutsceneRunning = false;
        Debug.Log("A new run starts");
    }
}

public class ShipLights : MonoBehaviour
{
    public bool areLightsOn = true;

    public void ToggleShipLights() => areLightsOn = !areLightsOn;
}

public class TransformAndName
{
    public string name;
    public Transform transform;

    public TransformAndName(Transform newTransform, string newName)
    {
        transform = newTransform;
        name = newName;
    }
}

/// <summary>The radar: its targets, and the cameras for the map and the body cam.</summary>
public class ManualCameraRenderer : MonoBehaviour
{
    public Camera cam;
    public Camera mapCamera;
    public Camera headMountedCam;
    public List<TransformAndName> radarTargets = new List<TransformAndName>();
    public int targetTransformIndex;
    public PlayerControllerB targetedPlayer;

    /// <summary>The switch goes round the network first, so it takes effect a frame later.</summary>
    public void SwitchRadarTargetAndSync(int switchToIndex) => StartCoroutine(SwitchTarget(switchToIndex));

    private IEnumerator SwitchTarget(int index)
    {
        yield return null;
        targetTransformIndex = index;
        targetedPlayer = radarTargets[index].transform.GetComponent<PlayerControllerB>();
        Debug.Log("Radar on " + radarTargets[index].name);
    }

    /// <summary>The map camera renders while the monitor is shown at a terminal in use.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool MeetsCameraEnabledConditions(PlayerControllerB player)
    {
        Terminal terminal = FindObjectOfType<Terminal>();
        return terminal != null && terminal.terminalInUse && terminal.displayingPersistentImage != null;
    }

    private void Update() => mapCamera.enabled = MeetsCameraEnabledConditions(GameNetworkManager.Instance.localPlayerController);
}

public class InteractEvent : UnityEvent<PlayerControllerB>
{
}

public class InteractTrigger : MonoBehaviour
{
    public InteractEvent onInteract = new InteractEvent();
    public bool interactable = true;
    public string disabledHoverTip = "";
}

public class ShipTeleporter : MonoBehaviour
{
    public bool isInverseTeleporter;
    public InteractTrigger buttonTrigger;
    public float cooldownTime;
    public float cooldownAmount = 10f;

    /// <summary>Beams the radar's target into the ship, or for the inverse one the local player out.</summary>
    public void PressTeleportButtonOnLocalClient()
    {
        PlayerControllerB player = isInverseTeleporter
            ? GameNetworkManager.Instance.localPlayerController
            : StartOfRound.Instance.mapScreen.targetedPlayer;
        buttonTrigger.interactable = false;
        cooldownTime = cooldownAmount;
        if (player != null)
        {
            player.isInHangarShipRoom = !isInverseTeleporter;
            Debug.Log((isInverseTeleporter ? "Inverse teleporter sent " : "Teleporter beamed ") + player.playerUsername +
                (isInverseTeleporter ? " out of the ship" : " into the ship"));
        }
    }

    private void Update()
    {
        if (cooldownTime > 0f)
        {
            cooldownTime -= Time.deltaTime;
            if (cooldownTime <= 0f)
            {
                cooldownTime = 0f;
                buttonTrigger.interactable = true;
            }
        }
    }
}

public class StartMatchLever : MonoBehaviour
{
    public InteractTrigger triggerScript;

    /// <summary>The lever's animation; nothing is drawn here.</summary>
    public void LeverAnimation()
    {
    }

    public void PullLever()
    {
        StartOfRound round = StartOfRound.Instance;
        if (round.inShipPhase)
        {
            round.StartGame();
        }
        else if (round.shipHasLanded)
        {
            round.ShipLeave();
        }
    }

    /// <summary>Locked while the ship travels, with the reason as its hover tip.</summary>
    private void Update()
    {
        StartOfRound round = StartOfRound.Instance;
        triggerScript.interactable = !round.travellingToNewLevel && !round.shipIsLeaving && (round.inShipPhase || round.shipHasLanded);
        triggerScript.disabledHoverTip = triggerScript.interactable ? "" : "[Wait for ship to stop]";
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;
    public bool gameHasStarted;
    public bool isHostingGame = true;

    private void Awake() => Instance = this;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; private set; }

    public AudioSource UIAudio;

    private void Awake() => Instance = this;

    /// <summary>A hint on the HUD; the HUD is not drawn here.</summary>
    public void ChangeControlTip(int toolTipNumber, string changeTo, bool clearAllOther = false)
    {
    }
}

public class TVScript : MonoBehaviour
{
    public bool tvOn;
    public bool wasTvOnLastFrame;

    /// <summary>What the TV's switch calls.</summary>
    public void SwitchTVLocalClient(PlayerControllerB player)
    {
        tvOn = !tvOn;
        Debug.Log("TV " + (tvOn ? "on" : "off"));
    }

    private void LateUpdate() => wasTvOnLastFrame = tvOn;
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour
    {
        public string playerUsername = "Player";
        public bool inTerminalMenu;
        public bool isPlayerDead;
        public bool isPlayerControlled = true;
        public bool isInHangarShipRoom = true;

        /// <summary>At the terminal, a wheel notch scrolls a third of the page.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ScrollMouse_performed(InputAction.CallbackContext context)
        {
            Terminal terminal = FindObjectOfType<Terminal>();
            if (inTerminalMenu && terminal != null)
            {
                terminal.scrollBarVertical.value += Mathf.Sign(context.ReadValue<float>()) / 3f;
            }
        }
    }
}
