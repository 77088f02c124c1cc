/*
 * Sets up the ship that the jobs run in, as the game's scene does: the network, the HUD and three
 * players on the radar (the local one, and two whose names share a start), the round with its
 * moons (the company first), the radar's cameras and overlay, the door panel, lights, two
 * teleporters, the start lever, the TV and its switch, and the terminal with its screen and the
 * game's keywords and pages. The page texts are this stand-in's own.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public static class Ship
{
    /// <summary>Name, tier, weather and route price; the company comes first, the last moon is locked.</summary>
    private static readonly (string Name, string Tier, LevelWeatherType Weather, int Price)[] Moons =
    {
        ("71 Gordion", "Safe", LevelWeatherType.None, 0),
        ("41 Cinder", "D", LevelWeatherType.None, 0),
        ("20 Basalt", "C", LevelWeatherType.Rainy, 0),
        ("56 Mire", "B", LevelWeatherType.DustClouds, 120),
        ("61 Tundra", "A", LevelWeatherType.Stormy, 550),
        ("85 Obsidian", "S+", LevelWeatherType.Eclipsed, 900),
    };

    private static readonly (string Name, int Price)[] Items = { ("flashlight", 15), ("shovel", 30), ("ladder", 60) };

    public static void Build(string playerName)
    {
        new GameObject("EventSystem", typeof(EventSystem));
        new GameObject("NetworkManager", typeof(NetworkManager));
        new Keyboard().MakeCurrent();
        Add<HUDManager>("HUD").UIAudio = Add<AudioSource>("UIAudio");

        var local = Player(playerName, true);
        Add<GameNetworkManager>("GameNetworkManager").localPlayerController = local;

        var round = Add<StartOfRound>("StartOfRound");
        round.levels = Array.ConvertAll(Moons, moon => Level(moon.Name, Array.IndexOf(Moons, moon), moon.Tier, moon.Weather));
        round.currentLevel = round.levels[1];
        round.shipRoomLights = Add<ShipLights>("ShipLights");
        round.mapScreen = Radar(local, Player("Sam", false), Player("Samuel", false));

        var panel = new GameObject("HangarDoorButtonPanel");
        Button(panel, "StartButton").onInteract.AddListener(player => SetDoor(round, false));
        Button(panel, "StopButton").onInteract.AddListener(player => SetDoor(round, true));

        Teleporter(false);
        Teleporter(true);
        var lever = Add<StartMatchLever>("StartGameLever");
        lever.triggerScript = lever.gameObject.AddComponent<InteractTrigger>();
        var tv = Add<TVScript>("Television");
        Add<InteractTrigger>("TelevisionSwitch").onInteract.AddPersistentListener(tv.SwitchTVLocalClient);

        Terminal(round);
    }

    /// <summary>The door's buttons work only while the ship is down.</summary>
    private static void SetDoor(StartOfRound round, bool closed)
    {
        if (round.shipDoorsEnabled)
        {
            round.hangarDoorsClosed = closed;
        }
    }

    private static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    private static PlayerControllerB Player(string name, bool inShip)
    {
        var player = Add<PlayerControllerB>(name);
        player.playerUsername = name;
        player.isInHangarShipRoom = inShip;
        return player;
    }

    private static SelectableLevel Level(string name, int id, string tier, LevelWeatherType weather)
    {
        var level = ScriptableObject.CreateInstance<SelectableLevel>();
        level.PlanetName = name;
        level.levelID = id;
        level.riskLevel = tier;
        level.currentWeather = weather;
        return level;
    }

    private static ManualCameraRenderer Radar(params PlayerControllerB[] players)
    {
        var radar = Add<ManualCameraRenderer>("MapScreen");
        radar.mapCamera = Add<Camera>("MapCamera");
        radar.mapCamera.targetTexture = new RenderTexture(512, 512, 24);
        radar.mapCamera.enabled = false;
        radar.cam = radar.mapCamera;
        radar.headMountedCam = Add<Camera>("BodyCam");
        radar.headMountedCam.targetTexture = new RenderTexture(480, 270, 24);

        var overlay = new GameObject("MapOverlay", typeof(Canvas), typeof(CanvasScaler)).GetComponent<Canvas>();
        overlay.renderMode = RenderMode.ScreenSpaceCamera;
        overlay.worldCamera = radar.mapCamera;

        foreach (PlayerControllerB player in players)
        {
            radar.radarTargets.Add(new TransformAndName(player.transform, player.playerUsername));
        }
        radar.targetedPlayer = players[0];
        return radar;
    }

    private static InteractTrigger Button(GameObject panel, string name)
    {
        var button = Add<InteractTrigger>(name);
        button.transform.SetParent(panel.transform, false);
        return button;
    }

    private static void Teleporter(bool inverse)
    {
        var teleporter = Add<ShipTeleporter>(inverse ? "InverseTeleporter" : "Teleporter");
        teleporter.isInverseTeleporter = inverse;
        teleporter.buttonTrigger = teleporter.gameObject.AddComponent<InteractTrigger>();
    }

    private static void Terminal(StartOfRound round)
    {
        var terminal = Add<Terminal>("Terminal");
        terminal.terminalLight = terminal.gameObject.AddComponent<Light>();
        terminal.terminalUIScreen = Child<Canvas>(terminal.transform, "TerminalScreen");

        var scroll = Child<ScrollRect>(terminal.terminalUIScreen.transform, "Scroll View");
        scroll.viewport = (RectTransform)scroll.transform;
        scroll.viewport.sizeDelta = new Vector2(520f, 440f);
        terminal.screenText = Child<TMP_InputField>(scroll.transform, "InputField");
        scroll.content = (RectTransform)terminal.screenText.transform;
        var text = Child<TextMeshProUGUI>(scroll.content, "Text");
        text.rectTransform.sizeDelta = new Vector2(520f, 0f);
        text.fontSize = 20f;
        terminal.screenText.textComponent = text;
        terminal.scrollBarVertical = scroll.verticalScrollbar = Child<Scrollbar>(scroll.transform, "Scrollbar");

        terminal.terminalImage = Child<RawImage>(terminal.terminalUIScreen.transform, "Image");
        terminal.terminalImage.enabled = false;
        terminal.topRightText = Child<TextMeshProUGUI>(terminal.terminalUIScreen.transform, "TopRightText");
        terminal.terminalNodes = Keywords(round, terminal);
    }

    private static T Child<T>(Transform parent, string name) where T : Component
    {
        var child = new GameObject(name, typeof(RectTransform), typeof(T));
        child.transform.SetParent(parent, false);
        return child.GetComponent<T>();
    }

    private static TerminalNode Node(string name, string text)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = name;
        node.displayText = text + "\n\n";
        node.clearPreviousText = true;
        return node;
    }

    private static TerminalKeyword Keyword(List<TerminalKeyword> all, string word, bool isVerb = false, TerminalNode result = null)
    {
        var keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
        keyword.word = word;
        keyword.isVerb = isVerb;
        keyword.specialKeywordResult = result;
        keyword.compatibleNouns = new CompatibleNoun[0];
        all.Add(keyword);
        return keyword;
    }

    /// <summary>A CONFIRM or DENY question whose confirm node does the purchase.</summary>
    private static TerminalNode Question(string text, TerminalNode confirmed, TerminalKeyword confirm, TerminalKeyword deny, TerminalNode cancelled)
    {
        TerminalNode question = Node(confirmed.name + "Question", text + "\n\nPlease CONFIRM or DENY.");
        question.overrideOptions = true;
        question.itemCost = confirmed.itemCost;
        question.buyRerouteToMoon = confirmed.buyRerouteToMoon < 0 ? -1 : -2;
        question.buyItemIndex = confirmed.buyItemIndex;
        question.terminalOptions = new[]
        {
            new CompatibleNoun { noun = confirm, result = confirmed },
            new CompatibleNoun { noun = deny, result = cancelled },
        };
        return question;
    }

    private static TerminalNodesList Keywords(StartOfRound round, Terminal terminal)
    {
        var all = new List<TerminalKeyword>();
        var moons = new StringBuilder("Moons the autopilot can route to:\n\n* The Company building   //   Buying at 30%.\n\n");
        var store = new StringBuilder("Items for sale:\n\n");

        Keyword(all, "help", false, Node("HelpCommands",
            ">MOONS\nThe moons the autopilot can route to.\n\n>STORE\nThe items for sale.\n\n>BESTIARY\nThe creatures on record.\n\n" +
            ">OTHER\nThe list of other commands.\n\n>CREDITS\nHow many credits the crew has."));
        Keyword(all, "other", false, Node("OtherCommands",
            "Other commands:\n\n>VIEW MONITOR\nTurns the map on the main monitor on and off.\n\n>SWITCH [Player name]\nPoints the monitor at a player.\n\n" +
            ">SCAN\nCounts the loot left on the moon."));
        Keyword(all, "credits", false, Node("Credits", "The crew has " + terminal.groupCredits + " credits."));
        Keyword(all, "scan", false, Node("Scan", "No loot was found outside the ship."));
        TerminalNode bestiary = Node("Bestiary", "Creatures on record:\n\n* none yet");
        // The stub lets a bare Texture be created and sized; in Unity the Texture constructor is
        // protected and the base class's width and height setters throw.
        bestiary.displayTexture = new Texture { width = 256, height = 256 };
        Keyword(all, "bestiary", false, bestiary);
        TerminalKeyword confirm = Keyword(all, "confirm");
        TerminalKeyword deny = Keyword(all, "deny");
        TerminalNode cancelled = Node("Cancelled", "Cancelled.");

        TerminalKeyword route = Keyword(all, "route", true);
        var routes = new List<CompatibleNoun>();
        foreach (SelectableLevel level in round.levels)
        {
            var (name, _, weather, price) = Moons[level.levelID];
            string moon = level.levelID == 0 ? "company" : name.Substring(name.IndexOf(' ') + 1);
            TerminalNode routed = Node("Route" + moon, "Routing the autopilot to " + name + ".");
            routed.isConfirmationNode = true;
            routed.buyRerouteToMoon = level.levelID;
            routed.itemCost = price;
            TerminalKeyword noun = Keyword(all, moon.ToLowerInvariant());
            noun.defaultVerb = route;
            routes.Add(new CompatibleNoun
            {
                noun = noun,
                result = Question("The route to " + name + " costs $" + price + ". Weather there: " + weather + ".", routed, confirm, deny, cancelled),
            });
            if (level.levelID > 0)
            {
                moons.Append("* ").Append(moon).Append(level.levelID == Moons.Length - 1 ? " (LOCKED)\n" : "\n");
            }
        }
        route.compatibleNouns = routes.ToArray();
        Keyword(all, "moons", false, Node("MoonsCatalogue", moons.Append("\nSORT: none").ToString()));

        TerminalKeyword buy = Keyword(all, "buy", true);
        var orders = new List<CompatibleNoun>();
        for (int index = 0; index < Items.Length; index++)
        {
            var (name, price) = Items[index];
            TerminalNode bought = Node("Buy" + name, "Ordered a " + name + ". It comes down with the next dropship.");
            bought.isConfirmationNode = true;
            bought.buyItemIndex = index;
            bought.itemCost = price;
            TerminalKeyword noun = Keyword(all, name);
            noun.defaultVerb = buy;
            orders.Add(new CompatibleNoun { noun = noun, result = Question("You are ordering a " + name + " for $" + price + ".", bought, confirm, deny, cancelled) });
            store.Append("* ").Append(name).Append("  //  $").Append(price).Append('\n');
        }
        buy.compatibleNouns = orders.ToArray();
        Keyword(all, "store", false, Node("Store", store.ToString()));

        TerminalNode monitor = Node("ViewMonitor", "");
        monitor.displayTexture = round.mapScreen.mapCamera.targetTexture;
        monitor.persistentImage = true;
        Keyword(all, "view", true).compatibleNouns = new[] { new CompatibleNoun { noun = Keyword(all, "monitor"), result = monitor } };

        var nodes = ScriptableObject.CreateInstance<TerminalNodesList>();
        nodes.allKeywords = all.ToArray();
        nodes.specialNodes.Add(Node("Start", "Welcome to the ship's terminal.\nType HELP for a list of commands."));
        nodes.specialNodes.Add(Node("ParserError1", "[The word was not understood.]"));
        nodes.specialNodes.Add(Node("ParserError2", "[Nothing was given to go with that word.]"));
        nodes.specialNodes.Add(Node("ParserError3", "[That does not go with that word.]"));
        return nodes;
    }
}
