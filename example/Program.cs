/*
 * The host's part, in a console: starts the loader on the BepInEx folder beside this program, sets
 * up the ship, then runs about 60 frames a second, passes the console's keys to the game, and
 * redraws the terminal's visible lines and a status line whenever they change.
 * Keys: E uses the terminal when nobody is at it, O then walks out of the ship or back in; at the
 * terminal every key goes to its input field, and Escape and Tab to the game's quit action too;
 * F7 and F8 are the mouse wheel; Ctrl+Q quits.
 */
using System;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

internal static class Program
{
    private static void Main(string[] args)
    {
        GUIUtility.systemCopyBuffer = Environment.GetEnvironmentVariable("CLIPBOARD") ?? "";
        // Plug-in loading is started before Ship.Build creates the ship, and the loader is given
        // the folder this program runs from.
        Chainloader.Initialize(AppContext.BaseDirectory);
        Chainloader.Start();
        // All arguments joined with single spaces become the player's name, so "run Ada Lovelace"
        // gives "Ada Lovelace"; with no arguments the name is "Player".
        Ship.Build(args.Length > 0 ? string.Join(" ", args) : "Player");
        // The terminal and the local player are looked up once here, and the loop uses these same
        // objects for every frame.
        Terminal terminal = UnityEngine.Object.FindObjectOfType<Terminal>();
        PlayerControllerB player = GameNetworkManager.Instance.localPlayerController;

        // With this set, Ctrl+C arrives as an ordinary key instead of ending the process, so
        // Ctrl+Q is the only way out of the loop.
        Console.TreatControlCAsInput = true;
        string drawn = null;
        // Counts the frames for which the keyboard's any-key flag stays down after the latest key,
        // so a game check made during a later frame can still see the press.
        int held = 0;
        while (true)
        {
            while (Console.KeyAvailable)
            {
                ConsoleKeyInfo key = Console.ReadKey(true);
                if (key.Key == ConsoleKey.Q && key.Modifiers.HasFlag(ConsoleModifiers.Control))
                {
                    // Resets colours and moves to a new line, so the shell prompt that follows is
                    // drawn plainly below the picture.
                    Console.Write("\x1b[0m\n");
                    return;
                }
                Keyboard.current.anyKey.isPressed = true;
                // Each new key restarts the countdown at 6, so a burst of typing keeps the flag
                // down until six frames after its last key.
                held = 6;
                Press(key, terminal, player);
            }

            Engine.Frame();
            // The decrement happens only while the count is positive: after a key, the sixth Frame
            // call brings it to zero and releases the flag, and later frames leave it at zero.
            if (held > 0 && --held == 0)
            {
                Keyboard.current.anyKey.isPressed = false;
            }

            string picture = Draw(terminal, player);
            // A new picture is written only when its text differs from the last one written, so an
            // idle screen is not cleared and redrawn every frame.
            if (picture != drawn)
            {
                // The ANSI sequences move the cursor home and clear the screen before the new
                // picture is written.
                Console.Write("\x1b[H\x1b[2J" + picture);
                drawn = picture;
            }
            Thread.Sleep(15);
        }
    }

    private static void Press(ConsoleKeyInfo key, Terminal terminal, PlayerControllerB player)
    {
        // The wheel keys are checked first, so they scroll whether or not someone is at the
        // terminal; F7 sends +120 and F8 sends -120.
        if (key.Key == ConsoleKey.F7 || key.Key == ConsoleKey.F8)
        {
            player.ScrollMouse_performed(new InputAction.CallbackContext(null, key.Key == ConsoleKey.F7 ? 120f : -120f));
        }
        else if (!terminal.terminalInUse && key.Key == ConsoleKey.E)
        {
            terminal.BeginUsingTerminal();
        }
        else if (!terminal.terminalInUse && key.Key == ConsoleKey.O)
        {
            // E and O reach these branches only while the terminal is idle; once it is in use,
            // they are typed into the input field like any other key.
            player.isInHangarShipRoom = !player.isInHangarShipRoom;
        }
        else if (terminal.terminalInUse)
        {
            var typed = new UnityEngine.Event
            {
                keyCode = KeyCodeOf(key.Key),
                character = key.KeyChar,
                control = key.Modifiers.HasFlag(ConsoleModifiers.Control),
                alt = key.Modifiers.HasFlag(ConsoleModifiers.Alt),
            };
            // The key first goes to the input field; Escape and Tab are then also passed to
            // PressESC, with a key control that tells the two apart.
            terminal.screenText.ProcessEvent(typed);
            if (key.Key == ConsoleKey.Escape || key.Key == ConsoleKey.Tab)
            {
                terminal.PressESC(new InputAction.CallbackContext(new KeyControl(key.Key == ConsoleKey.Tab ? Key.Tab : Key.Escape), null));
            }
        }
    }

    private static KeyCode KeyCodeOf(ConsoleKey key)
    {
        switch (key)
        {
            case ConsoleKey.Enter: return KeyCode.Return;
            case ConsoleKey.Escape: return KeyCode.Escape;
            case ConsoleKey.Tab: return KeyCode.Tab;
            case ConsoleKey.Backspace: return KeyCode.Backspace;
            case ConsoleKey.Delete: return KeyCode.Delete;
            case ConsoleKey.LeftArrow: return KeyCode.LeftArrow;
            case ConsoleKey.RightArrow: return KeyCode.RightArrow;
            case ConsoleKey.UpArrow: return KeyCode.UpArrow;
            case ConsoleKey.DownArrow: return KeyCode.DownArrow;
            case ConsoleKey.Home: return KeyCode.Home;
            case ConsoleKey.End: return KeyCode.End;
            case ConsoleKey.PageUp: return KeyCode.PageUp;
            case ConsoleKey.PageDown: return KeyCode.PageDown;
            case ConsoleKey.Spacebar: return KeyCode.Space;
        }
        // Letters are mapped by offset, so ConsoleKey.C becomes KeyCode.A + 2, which is KeyCode.C.
        // Digits and punctuation become KeyCode.None, but the event still carries their character.
        return key >= ConsoleKey.A && key <= ConsoleKey.Z ? KeyCode.A + (key - ConsoleKey.A) : KeyCode.None;
    }

    /// <summary>The terminal's lines on show, the mod's cursor as an inverse cell, then the status line.</summary>
    private static string Draw(Terminal terminal, PlayerControllerB player)
    {
        var picture = new StringBuilder();
        if (terminal.terminalUIScreen.gameObject.activeSelf)
        {
            TMP_Text text = terminal.screenText.textComponent;
            TMP_TextInfo info = text.textInfo;
            Scrollbar bar = terminal.scrollBarVertical;
            // The scrollbar's handle size is taken as the fraction of lines on show: 40 lines with
            // size 0.25 show 10.
            int shown = Math.Min(info.lineCount, (int)Math.Round(info.lineCount * bar.size));
            // A scrollbar value of 1 shows the top and 0 the bottom: with 40 lines, 10 shown and
            // value 0, the first line drawn is 30.
            int first = (int)Math.Round((1f - bar.value) * (info.lineCount - shown));
            int cursorLine = -1;
            int cursorColumn = -1;
            Image box = GameObject.Find("LinuxTerminalCursor")?.GetComponent<Image>();
            if (box != null && box.enabled)
            {
                Vector3 at = box.rectTransform.localPosition;
                // Character cells are taken as 0.6 of the font size wide: with font size 10, an x
                // offset of 30 gives column 5.
                cursorColumn = (int)Math.Round((at.x - text.rectTransform.localPosition.x) / (text.fontSize * 0.6f));
                cursorLine = (int)Math.Round((-(at.y - text.rectTransform.localPosition.y) / text.fontSize - 1f) / 1.2f);
            }

            for (int line = first; line < first + shown; line++)
            {
                int column = 0;
                // Each line scans the whole character list, so the cost grows with the number of
                // lines on show times the total number of characters.
                foreach (TMP_CharacterInfo character in info.characterInfo)
                {
                    if (character.lineNumber == line && character.character != '\n' && character.character != '\u200B')
                    {
                        // Spaces are added up to the character's origin column, so gaps in the
                        // layout are kept, and a cursor on one of those gaps is drawn inverse.
                        for (int at = (int)Math.Round(character.origin / (text.fontSize * 0.6f)); column < at; column++)
                        {
                            Cell(picture, ' ', text.color, line == cursorLine && column == cursorColumn);
                        }
                        Cell(picture, character.character, character.color, line == cursorLine && column == cursorColumn);
                        column++;
                    }
                }
                // A cursor beyond the line's last character gets plain padding, then one inverse
                // blank.
                if (line == cursorLine && column <= cursorColumn)
                {
                    picture.Append(' ', cursorColumn - column);
                    Cell(picture, ' ', text.color, true);
                }
                picture.Append("\x1b[0m\n");
            }
        }
        else
        {
            picture.Append("(the terminal's screen is off)\n");
        }
        picture.Append('\n').Append(Status(terminal, player)).Append('\n');
        picture.Append(terminal.terminalInUse ? "" : "E: use the terminal  O: walk out of the ship or back in  Ctrl+Q: quit\n");
        return picture.ToString();
    }

    private static void Cell(StringBuilder picture, char character, Color color, bool inverse)
    {
        // Emits a 24-bit foreground colour after a reset, with 7 added for inverse video;
        // components from 0 to 1 are scaled and truncated, so 0.5 becomes 127.
        picture.Append("\x1b[0;38;2;").Append((int)(color.r * 255)).Append(';').Append((int)(color.g * 255)).Append(';')
            .Append((int)(color.b * 255)).Append(inverse ? ";7m" : "m").Append(character);
    }

    private static string Status(Terminal terminal, PlayerControllerB player)
    {
        StartOfRound round = StartOfRound.Instance;
        // The branches are tried in order: outside the ship phase, a ship that has neither landed
        // nor started leaving reads as "landing on".
        string phase = round.inShipPhase ? (round.travellingToNewLevel ? "travelling to" : "in orbit of")
            : round.shipHasLanded ? "landed on" : round.shipIsLeaving ? "taking off from" : "landing on";
        TVScript tv = UnityEngine.Object.FindObjectOfType<TVScript>();
        return "door " + (round.hangarDoorsClosed ? "closed" : "open") + " | lights " + (round.shipRoomLights.areLightsOn ? "on" : "off") +
            " | " + phase + " " + round.currentLevel.PlanetName + " | " + player.playerUsername + (player.isInHangarShipRoom ? " inside" : " outside") +
            " | radar camera " + (round.mapScreen.mapCamera.enabled ? "on" : "off") +
            " | screen " + (terminal.terminalUIScreen.gameObject.activeSelf ? "on" : "off") + " | TV " + (tv.tvOn ? "on" : "off");
    }
}
