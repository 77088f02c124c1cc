/*
 * Runs a Linux-style line-editing shell over the game's terminal input field by writing the whole
 * field itself. The open, submit and page-loaded steps call BeforeOpen, AfterOpen, BeforeSubmit,
 * RunBuiltin, AfterSubmit and NodeLoaded. Every page and echoed command is added to a scrollback
 * string. Render writes that scrollback, a prompt and the typed line back through WriteScreen,
 * which records the result as rendered. Key events come in through HandleKey and change only the
 * text after the prompt, located by the terminal's textAdded count and a private cursor index.
 * Each LateUpdate takes in text the game appended, holds the scroll position, measures the font
 * and draws a blinking cursor box.
 */
using System;
using System.Collections.Generic;
using System.Text;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LinuxTerminal;

/// <summary>An xterm style shell looking and behaving just like Linux
/// whatever the Terminal screen theme is: a cursor to move and edit
/// with, commands to recall and complete.
///
/// Done as a component on Terminal itself.</summary>
internal sealed class Shell : MonoBehaviour
{
    /// <summary>The one open shell, there is only one Terminal.</summary>
    internal static Shell Current { get; private set; }

    /// <summary>
    /// The game's terminal; its textAdded count is how many characters at the end of the screen
    /// text are the typed line, and InputStart depends on it.
    /// </summary>
    private Terminal terminal;
    /// <summary>
    /// The terminal's own input field; all screen text is read from and written to it.
    /// </summary>
    private TMP_InputField screen;

    /// <summary>The whole screen while an image fills it, in place of
    /// the session.</summary>
    private string fullScreen;

    /// <summary>Login message shown when a session starts.</summary>
    private static string Motd
    {
        get
        {
            // The hint about ship controls is added only when ship commands are turned on, so the
            // greeting never points at a command that would be left to the game.
            return "FORTUNE-9 OS 22.04 LTS ship tty1\n\nType 'help' for commands" + (Plugin.ShipCommands.Value ? ", 'systemctl' for ship controls." : ".");
        }
    }

    /// <summary>Whether the player is actually typing at the terminal.</summary>
    internal bool InUse => terminal != null && terminal.terminalInUse;

    // Called once when the terminal starts.
    internal static void Attach(Terminal terminal)
    {
        // The fields are filled before ApplyTextSize runs, because it reads screen and
        // gameFontSize.
        Shell shell = terminal.gameObject.AddComponent<Shell>();
        shell.terminal = terminal;
        shell.screen = terminal.screenText;
        shell.gameFontSize = terminal.screenText.textComponent.fontSize;
        Current = shell;

        Theme.Apply(terminal);
        shell.ApplyTextSize();
        terminal.gameObject.AddComponent<MonitorResolution>();
        Tv.Connect();
    }

    /// <summary>The open shell, if this is the screen it belongs to.</summary>
    internal static Shell For(Terminal terminal)
    {
        // Gives null for any other terminal, so callers can ignore screens this shell was not
        // attached to.
        return Current != null && Current.terminal == terminal ? Current : null;
    }

    /// <summary>Set while the game is opening the terminal.</summary>
    private bool opening;

    /// <summary>The command last submitted, trimmed, until the game has
    /// answered it.</summary>
    private string submitted;

    /// <summary>The prompt and command just submitted. The next page is
    /// printed after it so the prompt the player typed stays above what
    /// it did.</summary>
    private string pending;

    /// <summary>What to run when a question of our own is answered yes.</summary>
    private Func<string> onYes;

    internal bool Restarting;

    /// <summary>The whole session on this screen: the greeting, every
    /// command and every page of output so far.</summary>
    private string scrollback = "";

    /// <summary>A `clear` was run; the next page wipes the session.</summary>
    private bool clearRequested;

    /// <summary>Keys are ignored for a moment after opening, so the key
    /// that opened the terminal does not type into it.</summary>
    private bool typingBlocked;
    /// <summary>
    /// Unscaled time after which typing is let through even if a key is still held.
    /// </summary>
    private float typingBlockedUntil;

    /// <summary>Counts down to quitting the terminal from LateUpdate.</summary>
    private int quitInFrames;

    /// <summary>
    /// Whether LateUpdate pins the view to the top, pins it to the bottom, or leaves it where the
    /// player scrolled it.
    /// </summary>
    private ScrollGoal scrollGoal;
    private enum ScrollGoal { Bottom, Top, Free }
    private ScrollRect scrollArea;

    /// <summary>
    /// Set whenever the text or font size changes, so LateUpdate forces one canvas update before
    /// reading the layout.
    /// </summary>
    private bool layoutDirty;

    /// <summary>The field's font size as the game made it.</summary>
    private float gameFontSize;
    /// <summary>
    /// The font size characterWidth was measured at; MeasureFont does nothing again until the size
    /// differs from it.
    /// </summary>
    private float measuredFontSize;

    /// <summary>Width of one character in the terminal font.</summary>
    private float characterWidth;
    /// <summary>
    /// Set only when LeaveRadarOn has switched the terminal screen on by itself, so only that case
    /// is switched back off later.
    /// </summary>
    private bool radarLeftOn;

    private const float BlinkSeconds = 1.06f;
    /// <summary>
    /// Unscaled time the cursor last moved; the blink phase counts from it, so a moved cursor
    /// always shows at once.
    /// </summary>
    private float cursorMovedAt;

    /// <summary>
    /// Longest line Insert accepts. A paste that would go past it is refused whole, not cut short:
    /// with 195 characters typed, a 10-character paste adds nothing.
    /// </summary>
    private const int MaxLineLength = 200;

    /// <summary>Where the cursor is in what follows the prompt.</summary>
    private int cursor;

    /// <summary>The block cursor, drawn as an image of its own.</summary>
    private Image cursorBox;

    /// <summary>Called before the game opens the terminal.</summary>
    internal void BeforeOpen()
    {
        opening = true;
        // Drops any question of our own left unanswered when the terminal was last closed, so the
        // prompt does not open as [y/n].
        onYes = null;
    }

    /// <summary>Called once the terminal is open: greets a new session
    /// and puts the input field in focus.</summary>
    internal void AfterOpen()
    {
        opening = false;
        pending = null;
        quitInFrames = 0;
        // Each visit starts history browsing from the newest entry.
        CommandHistory.Rewind();

        // rendered stays null until the first WriteScreen, so the greeting is printed only the
        // first time the terminal is opened.
        if (rendered == null)
        {
            Print(Motd);
            Render("", 0);
        }

        terminal.terminalUIScreen.gameObject.SetActive(true);
        screen.Select();
        screen.ActivateInputField();
        // Typing stays blocked until 0.6 seconds have passed or LateUpdate sees no key held,
        // whichever comes first; HandleKey swallows keys until then.
        typingBlocked = true;
        typingBlockedUntil = Time.unscaledTime + 0.6f;

        if (HUDManager.Instance != null)
        {
            HUDManager.Instance.ChangeControlTip(0, "Quit terminal : [Esc]", true);
        }
    }

    /// <summary>Called before the game parses a submitted line. Keeps the
    /// prompt and command to print, records the command in the history
    /// and answers a question of the game's with its own words.</summary>
    internal void BeforeSubmit()
    {
        if (!InUse)
        {
            return;
        }

        // Text the game appended since our last write is taken into the session first, so Line and
        // the echo read the current screen.
        AdoptForeignText();
        string line = Line.Trim();
        string echo = Prompt() + line;
        // An empty line is handled entirely here, as a shell does: the bare prompt is echoed and a
        // new one drawn, with nothing recorded or passed on.
        if (line.Length == 0)
        {
            Print(echo);
            Render("", 0);
            ScrollToBottom();
            return;
        }

        submitted = line;
        pending = echo;
        // Answers to the game's own questions are not kept in history. While a question of ours is
        // open the line is neither translated nor recorded, because RunBuiltin reads it as a yes
        // or no.
        if (onYes == null && IsQuestion(terminal.currentNode))
        {
            line = TranslateAnswer(terminal.currentNode, line);
        }
        else if (onYes == null)
        {
            CommandHistory.Add(line);
        }

        // Rewrites the field only when trimming or translating changed the line, so the text being
        // submitted is the trimmed command or the game's confirm or deny word.
        if (line != Line)
        {
            SetLine(line, line.Length);
        }
    }

    /// <summary>Called after the submit, for a command that brought no
    /// new page.</summary>
    internal void AfterSubmit()
    {
        // pending is cleared once it has been printed with a page in NodeLoaded, so a command that
        // did bring a page is never echoed twice.
        if (pending != null)
        {
            Print(pending);
            pending = null;
            Render("", 0);
            ScrollToBottom();
        }

        submitted = null;
    }

    internal void Leave()
    {
        if (InUse)
        {
            // Quits only while the player is using the terminal.
            terminal.QuitTerminal(true);
        }
    }

    /// <summary>Asks a yes or no question of our own; yes runs the given
    /// action.</summary>
    internal string Ask(string question, Func<string> yes)
    {
        // Only one question at a time: a new Ask replaces any earlier action. Prompt shows [y/n]
        // while onYes is set.
        onYes = yes;
        return question;
    }

    /// <summary>Runs the line as one of our own commands, returning the
    /// page to show, or null to leave it to the game.</summary>
    internal TerminalNode RunBuiltin()
    {
        // Words are lowercased and split on spaces with empty entries dropped, so "  LS   foo "
        // gives ["ls", "foo"]. A blank line returns null, leaving it to the game.
        string[] words = Line.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (!InUse || words.Length == 0)
        {
            return null;
        }

        if (onYes != null)
        {
            // The action is taken and cleared before it runs, so it can itself call Ask again. Any
            // answer other than a lone y, yes or confirm cancels, and in both cases the answer is
            // shown as a page.
            Func<string> yes = onYes;
            onYes = null;
            bool accepted = words.Length == 1 && (words[0] == "y" || words[0] == "yes" || words[0] == "confirm");
            return Page(accepted ? yes() : "Cancelled.");
        }

        // While the game is asking its own question, every word goes to the game so its options
        // still work.
        if (IsQuestion(terminal.currentNode))
        {
            return null;
        }

        string output = null;
        bool builtin = true;
        switch (words[0])
        {
            case "help":
            case "other":
                // help or other followed by more words is not taken here, so it can still reach
                // ship controls or the game.
                builtin = words.Length == 1;
                if (builtin)
                {
                    output = Help.Build(terminal, characterWidth);
                }
                break;

            case "clear":
                // The empty page still goes through NodeLoaded, which sees clearRequested and
                // wipes the session.
                clearRequested = true;
                output = "";
                break;

            case "history":
                output = CommandHistory.Format();
                break;

            case "exit":
                // Quits two LateUpdates from now, so the logout page is drawn before the terminal
                // closes.
                quitInFrames = 2;
                output = "logout";
                break;

            case "land":
                builtin = Plugin.ShipCommands.Value;
                if (builtin)
                {
                    output = GameControl.Land(this);
                }
                break;

            case "sudo":
                builtin = Plugin.ShipCommands.Value;
                if (builtin)
                {
                    output = words.Length == 2 && words[1] == "restart" ? GameControl.Restart(this) : "usage: sudo restart";
                }
                break;

            case "tv":
                // The tv command is taken when the TV is available, or when it is turned on in the
                // config and the game has no tv keyword of its own to clash with it.
                builtin = Tv.Available || (Plugin.TvCommand.Value && !Completion.IsKeyword(terminal, "tv"));
                if (builtin)
                {
                    output = Tv.Run(words, Columns);
                }
                break;

            default:
                builtin = false;
                break;
        }

        // Any word the game does not know is offered to ship controls, and systemctl always is. A
        // null answer from ShipControl.Run still leaves the line to the game.
        if (!builtin && Plugin.ShipCommands.Value && (words[0] == "systemctl" || !Completion.IsKeyword(terminal, words[0])))
        {
            output = ShipControl.Run(words);
        }

        return output != null ? Page(output) : null;
    }

    /// <summary>A throwaway node showing the given text.</summary>
    private static TerminalNode Page(string output)
    {
        TerminalNode node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = "LinuxTerminalOutput";
        node.displayText = output;
        // The node has no options, so IsQuestion is false for it and the next line is read as a
        // command again.
        node.clearPreviousText = true;
        node.terminalEvent = "";
        node.terminalOptions = new CompatibleNoun[0];
        return node;
    }

    /// <summary>Called once the game has put a page on the screen: takes
    /// the page into the session and draws the prompt under it.</summary>
    internal void NodeLoaded(TerminalNode node)
    {
        // Screen text equal to what we last wrote means no new page arrived, so the session is
        // left as it is.
        if (screen.text == rendered)
        {
            return;
        }

        ApplyTextSize();
        // Carriage returns are removed and leading blank lines are counted before the page is
        // trimmed; the count sets the gap kept above an image.
        string page = SkipBlankLines(screen.text.Replace("\r", ""), out int blankLines).TrimEnd();
        // A parser error answering a command we saw submitted is replaced with our own explanation
        // of why that command was not understood.
        if (submitted != null && node != null && node.name.Contains("ParserError"))
        {
            page = Completion.ExplainError(terminal, submitted);
        }
        else if (Help.IsGamePage(terminal, node))
        {
            // The game's own help page becomes ours only when the player asked for help; otherwise
            // it adds nothing to the session.
            page = Help.WasAskedFor(submitted) ? Help.Build(terminal, characterWidth) : "";
        }
        else if (Moons.IsPage(terminal, node))
        {
            // If the moons page cannot be rebuilt into columns, the game's text is kept.
            page = Moons.Build(terminal, page, Columns) ?? page;
        }

        // An image on the screen keeps the game's blank lines above the
        // text so the two do not overlap.
        fullScreen = null;
        if (terminal.terminalImage != null && terminal.terminalImage.enabled)
        {
            // The game's blank lines are scaled by the opposite of the text size, so the gap keeps
            // about the same height: 10 lines at size 1.25 become 8.
            blankLines = Mathf.RoundToInt(blankLines / Plugin.TextSize.Value);
            fullScreen = new string('\n', blankLines) + (opening || page.Length == 0 ? "" : page + "\n");
        }

        // Opening and clear both restart the view instead of adding a page. The session survives
        // opening only when KeepSession is on and clear was not asked for.
        if (opening || clearRequested)
        {
            if (clearRequested || !Plugin.KeepSession.Value)
            {
                scrollback = "";
            }

            // A fresh session on opening starts with the greeting, or with the game's own opening
            // page when ShowMotd is off.
            if (opening && scrollback.Length == 0)
            {
                Print(Plugin.ShowMotd.Value ? Motd : page);
            }

            clearRequested = false;
            pending = null;
            Render("", 0);
            ScrollToBottom();
            return;
        }

        // The echoed prompt and command go above the page, so the command always sits just above
        // what it printed.
        string output = pending == null ? page : pending + "\n" + page;
        pending = null;
        Print(output.TrimEnd('\n'));
        Render("", 0);

        bool showingImage = fullScreen != null && terminal.displayingPersistentImage == null;
        // A page showing a passing image opens at its top; everything else, the persistent radar
        // included, follows the bottom.
        scrollGoal = showingImage ? ScrollGoal.Top : ScrollGoal.Bottom;
    }

    /// <summary>
    /// Counts the blank lines at the start of the page and returns the text that follows them.
    /// </summary>
    private static string SkipBlankLines(string text, out int blankLines)
    {
        blankLines = 0;
        int at = 0;
        for (; at < text.Length; at++)
        {
            if (text[at] == '\n')
            {
                blankLines++;
            }
            else if (text.IndexOf('\n', at) < 0 || !string.IsNullOrWhiteSpace(text.Substring(at, text.IndexOf('\n', at) - at)))
            {
                // A line of only spaces or tabs is blank too; one with anything else starts the text.
                break;
            }
        }

        return text.Substring(at);
    }

    /// <summary>How many lines of text are scrolled out of view.</summary>
    private float HiddenLines()
    {
        Scrollbar bar = terminal.scrollBarVertical;
        TMP_TextInfo info = screen.textComponent.textInfo;
        if (bar == null || info == null)
        {
            return 0f;
        }

        // The share of lines not covered by the scrollbar's handle: 100 lines with a handle size
        // of 0.25 leaves 75 hidden.
        return info.lineCount * (1f - Mathf.Clamp01(bar.size));
    }

    /// <summary>What has been typed after the prompt.</summary>
    private string Line => screen.text.Substring(InputStart);

    /// <summary>The last text cut, for Ctrl+Y.</summary>
    private string cut = "";

    /// <summary>Replaces what is typed after the prompt and places the
    /// cursor in it.</summary>
    private void SetLine(string line, int cursorAt)
    {
        // Everything before InputStart, the session and prompt, is kept as it is; only the typed
        // part is replaced, and WriteScreen sets textAdded to the new line length.
        WriteScreen(screen.text.Substring(0, InputStart) + line, line.Length);
        cursor = Mathf.Clamp(cursorAt, 0, line.Length);
        PlaceCaret();
        ScrollToBottom();
    }

    /// <summary>Whether key presses in this input field are ours to handle.</summary>
    internal bool Owns(TMP_InputField other)
    {
        // Both the field and the player's use of the terminal are checked, so keys meant for other
        // fields or for a closed terminal are never taken.
        return screen == other && InUse && screen.interactable;
    }

    /// <summary>Turns the keyboard into edit keys. Returns false for the
    /// ones the game owns, which is Enter and keypad Enter.</summary>
    internal bool HandleKey(Event e)
    {
        // Enter is left to the game so its submit runs; every other key is reported as handled
        // even when it does nothing, so the field never edits text on its own.
        if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter)
        {
            return false;
        }

        if (typingBlocked)
        {
            return true;
        }

        AdoptForeignText();
        // The cursor is clamped first because the line may have become shorter since the last key.
        cursor = Mathf.Clamp(cursor, 0, Line.Length);

        bool alt = e.alt;
        // Ctrl held together with Alt is not taken as Ctrl, so such combinations type their
        // character instead of running a binding.
        bool ctrl = (e.control || e.command) && !alt;
        char symbol = e.character;

        if (e.keyCode != KeyCode.None)
        {
            if (HandleNavigation(e.keyCode, ctrl, alt) || (ctrl && HandleControl(e.keyCode)))
            {
                return true;
            }
        }

        // Control characters, DEL and the angle brackets are never typed; Paste filters out the
        // same set.
        if (!ctrl && symbol >= ' ' && symbol != 127 && symbol != '<' && symbol != '>')
        {
            Insert(symbol.ToString());
        }

        return true;
    }

    private bool HandleNavigation(KeyCode key, bool ctrl, bool alt)
    {
        string line = Line;

        switch (key)
        {
            case KeyCode.Escape:
                // Escape is consumed here so it never reaches the typing code below.
                return true;

            case KeyCode.Tab:
                if (!alt) { Complete(); }
                return true;

            case KeyCode.Backspace:
                // Ctrl or Alt with Backspace cuts the word before the cursor into the cut buffer,
                // as Ctrl+W does.
                if (ctrl || alt) { Cut(WordLeft(line, cursor), cursor); }
                else if (cursor > 0) { SetLine(line.Remove(cursor - 1, 1), cursor - 1); }
                return true;

            case KeyCode.Delete:
                DeleteForward();
                return true;

            case KeyCode.LeftArrow:
                MoveCursor(ctrl ? WordLeft(line, cursor) : cursor - 1);
                return true;

            case KeyCode.RightArrow:
                MoveCursor(ctrl ? WordRight(line, cursor) : cursor + 1);
                return true;

            case KeyCode.Home:
                MoveCursor(0);
                return true;

            case KeyCode.End:
                MoveCursor(line.Length);
                return true;

            case KeyCode.UpArrow:
                StepHistory(-1);
                return true;

            case KeyCode.DownArrow:
                StepHistory(1);
                return true;

            case KeyCode.PageUp:
                // Page Up raises the scrollbar value, moving toward the top, since a value of 0 is
                // the bottom.
                ScrollPage(1);
                return true;

            case KeyCode.PageDown:
                ScrollPage(-1);
                return true;
        }

        return false;
    }

    /// <summary>Ctrl key bindings, as in a Linux shell.</summary>
    private bool HandleControl(KeyCode key)
    {
        string line = Line;

        switch (key)
        {
            case KeyCode.A:
                MoveCursor(0);
                return true;

            case KeyCode.E:
                MoveCursor(line.Length);
                return true;

            case KeyCode.B:
                MoveCursor(cursor - 1);
                return true;

            case KeyCode.F:
                MoveCursor(cursor + 1);
                return true;

            case KeyCode.P:
                StepHistory(-1);
                return true;

            case KeyCode.N:
                StepHistory(1);
                return true;

            case KeyCode.U:
                Cut(0, cursor);
                return true;

            case KeyCode.K:
                Cut(cursor, line.Length);
                return true;

            case KeyCode.W:
                Cut(WordLeft(line, cursor), cursor);
                return true;

            case KeyCode.Y:
                Insert(cut);
                return true;

            case KeyCode.V:
                Paste();
                return true;

            case KeyCode.L:
                // Ctrl+L empties the session but keeps the typed line and the cursor where they
                // are.
                scrollback = "";
                Render(line, cursor);
                ScrollToBottom();
                return true;

            case KeyCode.C:
                Interrupt();
                return true;

            case KeyCode.D:
                // Quits on an empty line, and deletes the character
                // under the cursor otherwise.
                if (line.Length == 0)
                {
                    quitInFrames = 2;
                }
                else
                {
                    DeleteForward();
                }
                return true;
        }

        return false;
    }

    /// <summary>Puts text in at the cursor.</summary>
    private void Insert(string text)
    {
        string line = Line;
        // Empty text, such as an empty cut buffer, changes nothing.
        if (text.Length == 0 || line.Length + text.Length > MaxLineLength)
        {
            return;
        }

        SetLine(line.Insert(cursor, text), cursor + text.Length);
    }

    private void Cut(int from, int to)
    {
        // An empty or backward range cuts nothing and leaves the previous cut in place for Ctrl+Y.
        if (to <= from)
        {
            return;
        }

        string line = Line;
        cut = line.Substring(from, to - from);
        SetLine(line.Remove(from, to - from), from);
    }

    private void DeleteForward()
    {
        string line = Line;
        if (cursor < line.Length)
        {
            SetLine(line.Remove(cursor, 1), cursor);
        }
    }

    /// <summary>Moves the cursor, nothing more.</summary>
    private void MoveCursor(int to)
    {
        cursor = Mathf.Clamp(to, 0, Line.Length);
        PlaceCaret();
    }

    /// <summary>Up and down move through the command history.</summary>
    private void StepHistory(int direction)
    {
        // A null result means history had nothing further in that direction, so the line is left
        // as it is.
        string found = CommandHistory.Step(direction, Line);
        if (found != null)
        {
            SetLine(found, found.Length);
        }
    }

    private void Paste()
    {
        StringBuilder pasted = new StringBuilder();
        string raw = GUIUtility.systemCopyBuffer ?? "";
        for (int i = 0; i < raw.Length; i++)
        {
            char ch = raw[i];
            if (ch == '\n' || ch == '\r')
            {
                // Only the first line of the clipboard is pasted, so a paste can never submit a
                // command.
                break;
            }

            if (ch >= ' ' && ch != 127 && ch != '<' && ch != '>')
            {
                pasted.Append(ch);
            }
        }

        Insert(pasted.ToString());
    }

    /// <summary>Ctrl+C. A question of the game's that takes deny is
    /// answered with it, otherwise the line is dropped.</summary>
    private void Interrupt()
    {
        // When the game's question can be denied, Ctrl+C submits deny at once instead of only
        // dropping the line.
        if (onYes == null && IsQuestion(terminal.currentNode) && Accepts(terminal.currentNode, "deny"))
        {
            SetLine("deny", 4);
            terminal.OnSubmit();
            return;
        }

        CommandHistory.Rewind();

        // Echoes the prompt and the line with ^C after it, as a shell does.
        Print(Prompt() + Line + "^C");
        // Ctrl+C also cancels a question of our own without running its action.
        onYes = null;
        Render("", 0);
        ScrollToBottom();
    }

    /// <summary>Tab. A single match is completed, a lone command gets a
    /// space after it like every other shell does, and several matches
    /// get the longest part they all share typed, or are listed when
    /// there is no more of it.</summary>
    private void Complete()
    {
        // Completion is turned off while we are waiting for a yes or no.
        if (onYes != null)
        {
            return;
        }

        string line = Line;
        // Only the text before the cursor is completed; the text after it is put back unchanged.
        string prefix = line.Substring(0, cursor);
        string rest = line.Substring(cursor);

        // start is where the word being completed begins within prefix.
        var matches = Completion.Find(terminal, prefix, out int start);
        if (matches.Count == 0)
        {
            return;
        }

        string shared = Completion.CommonPrefix(matches);
        // Text is filled in when there is one match, or when the matches share more than is typed.
        // With "sto" typed and matches store and storage, "stor" is filled in; pressing Tab again
        // lists both, because "stor" is no longer than what is typed.
        if (matches.Count == 1 || shared.Length > prefix.Length - start)
        {
            string done = prefix.Substring(0, start) + shared;
            // The space after a single match is added only at the end of the line, so text after
            // the cursor is not pushed away.
            if (matches.Count == 1 && rest.Length == 0)
            {
                done += " ";
            }

            SetLine(done + rest, done.Length);
            return;
        }

        // Matches are not listed while an image fills the screen, because Render shows fullScreen
        // in place of the session the list would go into.
        if (fullScreen == null)
        {
            int at = cursor;
            Print(Prompt() + line + "\n" + Completion.InColumns(matches, Columns));
            Render(line, at);
            ScrollToBottom();
        }
    }

    /// <summary>
    /// Skips spaces, then the word before them. In "ls  foo" from 7 it gives 4, and from 4 it gives
    /// 0.
    /// </summary>
    private static int WordLeft(string line, int from)
    {
        int to = from;
        while (to > 0 && line[to - 1] == ' ')
        {
            to--;
        }

        while (to > 0 && line[to - 1] != ' ')
        {
            to--;
        }

        return to;
    }

    /// <summary>
    /// Mirror of WordLeft: skips spaces, then the word after them, and stops at the line's end.
    /// </summary>
    private static int WordRight(string line, int from)
    {
        int to = from;
        while (to < line.Length && line[to] == ' ')
        {
            to++;
        }

        while (to < line.Length && line[to] != ' ')
        {
            to++;
        }

        return to;
    }

    /// <summary>Adds text to the session, keeping only its last lines.</summary>
    private void Print(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        scrollback += text;
        // The session always ends in a newline, so the prompt Render adds starts on a line of its
        // own.
        if (scrollback[scrollback.Length - 1] != '\n')
        {
            scrollback += "\n";
        }

        int lines = 1;
        foreach (char ch in text)
        {
            if (ch == '\n')
            {
                lines++;
            }
        }

        // The limit is never below the line count of the text just printed, so one long page is
        // kept whole even when it is longer than ScrollbackLines.
        lines = Math.Max(lines, Plugin.ScrollbackLines.Value);

        // Only the end of the session is kept.
        int seen = 0;
        for (int i = scrollback.Length - 2; i >= 0; i--)
        {
            if (scrollback[i] == '\n' && ++seen >= lines)
            {
                scrollback = scrollback.Substring(i + 1);
                break;
            }
        }
    }

    /// <summary>A whole screen. The session, then the prompt and whatever
    /// has been typed at it.</summary>
    private void Render(string line, int cursorAt)
    {
        // While an image fills the screen, fullScreen is drawn in place of the session, but the
        // prompt and line still follow.
        WriteScreen((fullScreen ?? scrollback) + Prompt() + line, line.Length);
        // The cursor is clamped to the line, so a position that is too large lands at its end.
        cursor = Mathf.Clamp(cursorAt, 0, line.Length);
        PlaceCaret();
    }

    private void WriteScreen(string text, int typed)
    {
        // Writing without notifying keeps our own change from being handled as typing by the
        // field.
        screen.SetTextWithoutNotify(text);
        terminal.currentText = text;
        terminal.textAdded = typed;

        // The field's text is stored after the write, so the comparisons in NodeLoaded and
        // AdoptForeignText match exactly what the field holds.
        rendered = screen.text;
        layoutDirty = true;

        // Marked as our doing so the game does not take it for typing.
        terminal.modifyingText = true;
        // The flag is cleared in finally, so an exception in TextChanged cannot leave it set.
        try
        {
            terminal.TextChanged(text);
        }
        finally
        {
            terminal.modifyingText = false;
        }
    }

    /// <summary>Takes in text that something else appended to the screen
    /// since we last wrote it.</summary>
    private void AdoptForeignText()
    {
        string now = screen.text;
        if (now == rendered)
        {
            return;
        }

        // Text is adopted only when nothing is typed and the new text is what we wrote with more
        // added at the end; that addition becomes a line of the session, and of the full screen
        // when one is shown.
        if (rendered != null
            && terminal.textAdded == 0
            && now.Length > rendered.Length
            && now.StartsWith(rendered, StringComparison.Ordinal))
        {
            string sentence = now.Substring(rendered.Length).Trim('\n') + "\n";
            Print(sentence);
            if (fullScreen != null)
            {
                fullScreen += sentence;
            }

            Render("", 0);
            ScrollToBottom();
            return;
        }

        // Not ours to keep: take the screen as it is.
        rendered = now;
        // Any other change is accepted as it stands, with the cursor put at the end of the game's
        // typed count.
        cursor = Mathf.Clamp(terminal.textAdded, 0, now.Length);
    }

    /// <summary>Whether the node is a question with options to answer.</summary>
    internal static bool IsQuestion(TerminalNode node)
    {
        // A node counts as a question only if it overrides options and has at least one; our own
        // pages have none.
        return node != null && node.overrideOptions && node.terminalOptions != null && node.terminalOptions.Length > 0;
    }

    private static bool Accepts(TerminalNode node, string word)
    {
        foreach (CompatibleNoun option in node.terminalOptions)
        {
            if (option != null && option.noun != null && option.noun.word == word)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>y and n against a question the game made, as the game's
    /// own confirm and deny.</summary>
    private static string TranslateAnswer(TerminalNode node, string line)
    {
        // A lowercased y or yes becomes confirm, and n or no becomes deny, but only when the
        // question offers that word; any other line is sent as typed.
        string word = line.ToLowerInvariant();
        if ((word == "y" || word == "yes") && Accepts(node, "confirm"))
        {
            return "confirm";
        }

        if ((word == "n" || word == "no") && Accepts(node, "deny"))
        {
            return "deny";
        }

        return line;
    }

    /// <summary>`user@ship:/moon$` the way a Linux box with that moon as
    /// its cwd says it, or `[y/n] ` while somebody is being asked one.
    ///
    /// user is the local player's name, the current directory is the
    /// moon landed on, ~ while in orbit.</summary>
    private string Prompt()
    {
        // Our own question always shows [y/n]. The game's question shows [y/n] only when it takes
        // confirm, and "> " otherwise.
        if (onYes != null)
        {
            return "[y/n] ";
        }

        if (IsQuestion(terminal.currentNode))
        {
            return Accepts(terminal.currentNode, "confirm") ? "[y/n] " : "> ";
        }

        string user = "crew";
        if (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null)
        {
            // The player's name becomes a slug of at most 12 characters, or crew when nothing
            // usable is left.
            user = Slug(GameNetworkManager.Instance.localPlayerController.playerUsername, "crew", 12);
        }

        // Moon names start with their number, which the folder leaves out.
        string moon = "~";
        StartOfRound round = StartOfRound.Instance;
        if (round != null && !round.inShipPhase && round.currentLevel != null)
        {
            // Leading digits and spaces are removed before the slug is made, so a level named "7
            // Foo" gives /foo. The prompt stays at ~ while in the ship phase.
            string name = (round.currentLevel.PlanetName ?? "").TrimStart("0123456789 ".ToCharArray());
            moon = "/" + Slug(name, "moon", 16);
        }

        return Theme.Current.FormatPrompt(user, Slug(Plugin.Hostname.Value, "ship", 16), moon);
    }

    /// <summary>Letters and digits in lower case, spaces, hyphens and
    /// underscores as single hyphens, the rest dropped, so a name is
    /// something a command line could carry.</summary>
    private static string Slug(string text, string fallback, int maxLength)
    {
        StringBuilder slug = new StringBuilder();
        string source = text ?? "";
        for (int i = 0; i < source.Length; i++)
        {
            char ch = source[i];
            // Only ASCII letters and digits are kept, so accented letters are dropped.
            if (ch < 128 && char.IsLetterOrDigit(ch))
            {
                slug.Append(char.ToLowerInvariant(ch));
                continue;
            }

            // At most one at a time so `A -- B` is `a-b`.
            if ((ch == ' ' || ch == '-' || ch == '_') && slug.Length > 0 && slug[slug.Length - 1] != '-')
            {
                slug.Append('-');
            }
        }

        // Truncating before trimming means a hyphen left at the cut is removed as well: "Jo_hn
        // Doe!" gives "jo-hn-doe".
        if (slug.Length > maxLength)
        {
            slug.Length = maxLength;
        }

        string done = slug.ToString().Trim('-');
        return done.Length > 0 ? done : fallback;
    }

    private void LateUpdate()
    {
        if (terminal == null || screen == null)
        {
            return;
        }

        // While the terminal is not in use the cursor is hidden, and the radar may be kept showing
        // by LeaveRadarOn.
        if (!InUse)
        {
            HideCursor();
            LeaveRadarOn();
            return;
        }

        // While the terminal is in use the flag is cleared, so after the player leaves the screen
        // is switched off only if LeaveRadarOn itself switched it on.
        radarLeftOn = false;

        // Counts down from the 2 set by exit or Ctrl+D: the first frame leaves 1, and the second
        // reaches 0 and quits.
        if (quitInFrames > 0 && --quitInFrames == 0)
        {
            terminal.QuitTerminal(true);
            return;
        }

        if (typingBlocked)
        {
            Keyboard keyboard = Keyboard.current;
            // Typing is let through once the time has passed or no key is held, or when there is
            // no keyboard to check.
            if (Time.unscaledTime > typingBlockedUntil || keyboard == null || !keyboard.anyKey.isPressed)
            {
                typingBlocked = false;
            }
        }

        if (screen.interactable)
        {
            AdoptForeignText();
            ApplyTextSize();
            PlaceCaret();

            // The canvas is updated once after any text or size change, so MeasureFont, HoldScroll
            // and DrawCursor read the new layout.
            if (layoutDirty)
            {
                layoutDirty = false;
                Canvas.ForceUpdateCanvases();
            }

            MeasureFont();
            HoldScroll();
            DrawCursor();
        }
        else
        {
            HideCursor();
        }
    }

    /// <summary>Moves the input field's caret to our cursor.</summary>
    private void PlaceCaret()
    {
        // The caret is never placed past the typed count, so it cannot land in the prompt or the
        // session.
        int to = InputStart + Mathf.Clamp(cursor, 0, terminal.textAdded);
        // The label is refreshed only when the caret or the selection anchor is somewhere else,
        // which avoids a refresh every frame.
        if (screen.stringPosition != to || screen.selectionStringAnchorPosition != to)
        {
            screen.stringPosition = to;
            screen.ForceLabelUpdate();
        }
    }

    /// <summary>Apply the configured size over the game's own.</summary>
    private void ApplyTextSize()
    {
        TMP_Text text = screen.textComponent;
        // The configured size multiplies the game's own size: 20 at 1.2 gives 24. The approximate
        // check keeps it from being set again every frame.
        float want = gameFontSize * Plugin.TextSize.Value;
        if (!Mathf.Approximately(text.fontSize, want))
        {
            text.fontSize = want;
            text.ForceMeshUpdate(false, false);
            layoutDirty = true;
        }
    }

    /// <summary>The advance of the first visible printable, in the font
    /// size the player asked for.</summary>
    private void MeasureFont()
    {
        TMP_Text text = screen.textComponent;
        // The font is measured again only after the size has changed, and only once there is text
        // information to read.
        if (Mathf.Approximately(text.fontSize, measuredFontSize) || text.textInfo == null)
        {
            return;
        }

        for (int i = 0; i < text.textInfo.characterCount; i++)
        {
            TMP_CharacterInfo info = text.textInfo.characterInfo[i];
            float advance = info.xAdvance - info.origin;
            // Only a glyph drawn at the current size is used, so a glyph from an older layout is
            // not measured. Its advance is then used as the width of every character.
            bool sized = Mathf.Abs(info.pointSize - text.fontSize) < 0.01f;
            if (info.isVisible && sized && advance > 0f)
            {
                characterWidth = advance;
                measuredFontSize = text.fontSize;
                break;
            }
        }
    }

    /// <summary>How many characters fit on a line.</summary>
    private int Columns
    {
        get
        {
            if (characterWidth <= 0f)
            {
                // 48 columns are assumed until a character has been measured.
                return 48;
            }

            TMP_Text text = screen.textComponent;
            float width = (text.rectTransform.rect.width - text.margin.x - text.margin.z) / characterWidth;
            // One column is kept spare, and the result is clamped to 24 through 120. A 600-unit
            // rect with margins of 10 and 10 and characters 10 wide gives 58, so 57 columns.
            return Mathf.Clamp(Mathf.FloorToInt(width) - 1, 24, 120);
        }
    }

    /// <summary>Scrolls by a number of lines; back at the bottom the view
    /// follows new text again.</summary>
    internal void ScrollLines(float lines)
    {
        float hidden = HiddenLines();
        // Nothing is hidden when everything fits, so there is nothing to scroll.
        if (hidden < 0.01f)
        {
            return;
        }

        Scrollbar bar = terminal.scrollBarVertical;
        // Lines are turned into a change of value: with 75 lines hidden, scrolling up 20 lines
        // adds about 0.27.
        bar.value = Mathf.Clamp01(bar.value + lines / hidden);
        // Reaching the bottom goes back to following new text; anywhere else leaves the view where
        // the player put it.
        scrollGoal = bar.value < 0.001f ? ScrollGoal.Bottom : ScrollGoal.Free;
    }

    // Page Up and Page Down.
    private void ScrollPage(int direction)
    {
        Scrollbar bar = terminal.scrollBarVertical;
        TMP_TextInfo info = screen.textComponent.textInfo;
        if (bar != null && info != null)
        {
            // A page is 80% of the visible lines, at least one line, so some text stays in view
            // across the jump.
            ScrollLines(direction * Mathf.Max(1f, info.lineCount * bar.size * 0.8f));
        }
    }

    /// <summary>Settle this frame and follow any text that arrives later.</summary>
    private void ScrollToBottom()
    {
        scrollGoal = ScrollGoal.Bottom;
    }

    /// <summary>Keeps the view at the top or the bottom, unless the player
    /// has scrolled it.</summary>
    private void HoldScroll()
    {
        if (scrollGoal == ScrollGoal.Free)
        {
            return;
        }

        // A value of 1 is the top and 0 is the bottom. Both the scroll rect and the scrollbar are
        // set each frame, so layout changes cannot pull the view away.
        float norm = scrollGoal == ScrollGoal.Top ? 1f : 0f;
        Scrollbar bar = terminal.scrollBarVertical;
        if (scrollArea == null && bar != null)
        {
            // The scroll rect is looked up once and kept.
            scrollArea = bar.GetComponentInParent<ScrollRect>();
        }

        if (scrollArea != null)
        {
            scrollArea.verticalNormalizedPosition = norm;
        }

        if (bar != null)
        {
            bar.value = norm;
        }
    }

    /// <summary>Where the typed line starts in the screen text.</summary>
    private int InputStart
    {
        // Clamped so that a textAdded larger than the text, or below zero, still gives a valid
        // index.
        get { return Mathf.Clamp(screen.text.Length - terminal.textAdded, 0, screen.text.Length); }
    }

    /// <summary>The character the cursor last sat on, so the blink
    /// restarts when it moves.</summary>
    private int cursorTarget = -1;

    private void DrawCursor()
    {
        TMP_Text text = screen.textComponent;
        TMP_TextInfo info = text.textInfo;
        // With no glyphs there is no position to draw the cursor at.
        if (info == null || info.characterCount == 0)
        {
            HideCursor();
            return;
        }

        int target = InputStart + Mathf.Clamp(cursor, 0, terminal.textAdded);
        if (target != cursorTarget)
        {
            cursorTarget = target;
            cursorMovedAt = Time.unscaledTime;
        }

        int glyph = info.characterCount - 1;
        // Walks back from the last glyph to the first one at or after the cursor's character; if
        // the cursor is past every glyph, the last glyph is used.
        while (glyph > 0 && info.characterInfo[glyph - 1].index >= target)
        {
            glyph--;
        }

        TMP_CharacterInfo character = info.characterInfo[glyph];
        float across = character.origin;
        // With a glyph before it on the same line, the box goes at that glyph's right edge; at the
        // start of a line it goes at the glyph's own origin.
        if (glyph > 0 && info.characterInfo[glyph - 1].lineNumber == character.lineNumber)
        {
            character = info.characterInfo[glyph - 1];
            across = character.xAdvance;
        }

        float tall = character.ascender - character.descender;
        // Before any character has been measured, the width is half the line height. A bar cursor
        // is 15% of that width and never less than 1.
        float wide = characterWidth > 0f ? characterWidth : tall * 0.5f;
        if (!Plugin.BlockCursor.Value)
        {
            wide = Mathf.Max(1f, wide * 0.15f);
        }

        if (cursorBox == null)
        {
            cursorBox = CreateCursorBox(text);
        }

        // Local space with the scale and rotation in, so the box
        // agrees with the text.
        RectTransform textRect = text.rectTransform;
        RectTransform box = cursorBox.rectTransform;
        box.localRotation = textRect.localRotation;
        box.localScale = textRect.localScale;
        // The glyph's position, scaled and rotated like the text, is added to the text's local
        // position, so the box's bottom-left corner sits at the glyph's descender.
        box.localPosition = textRect.localPosition + textRect.localRotation * Vector3.Scale(new Vector3(across, character.descender), textRect.localScale);
        box.sizeDelta = new Vector2(wide, tall);

        Color color = text.color;
        // The cursor is fainter inside the line than at its end.
        color.a = cursor < terminal.textAdded ? 0.4f : 0.9f;
        cursorBox.color = color;

        // The cursor shows for the first half of each 1.06-second period, counted from its last
        // move.
        cursorBox.enabled = (Time.unscaledTime - cursorMovedAt) % BlinkSeconds < BlinkSeconds * 0.5f;
    }

    private void HideCursor()
    {
        if (cursorBox != null)
        {
            cursorBox.enabled = false;
        }
    }

    private static Image CreateCursorBox(TMP_Text text)
    {
        // The box is on the same layer as the text, so it renders with it.
        GameObject drawn = new GameObject("LinuxTerminalCursor", typeof(RectTransform), typeof(Image), typeof(LayoutElement))
        {
            layer = text.gameObject.layer
        };
        // Layout groups ignore the box, so it cannot push the text around.
        drawn.GetComponent<LayoutElement>().ignoreLayout = true;

        // Shares the text's parent rather than being a child of it: the
        // box is worked out in the text's own local space, which being
        // a child would apply the text's offset from its parent to a
        // second time.
        RectTransform rect = (RectTransform)drawn.transform;
        rect.SetParent(text.rectTransform.parent, false);
        // As the first sibling it is drawn before the text, so the characters stay visible over
        // it.
        rect.SetAsFirstSibling();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.zero;
        // The anchors and pivot at zero make localPosition the box's bottom-left corner, which is
        // how DrawCursor places it.
        rect.pivot = Vector2.zero;

        Image image = drawn.GetComponent<Image>();
        // The box never catches clicks meant for the input field.
        image.raycastTarget = false;
        return image;
    }

    /// <summary>The last text we wrote to the screen.</summary>
    private string rendered;

    /// <summary>Whether the radar image is on the terminal screen.</summary>
    internal bool RadarShowing
    {
        // The radar counts as showing only while the terminal's screen is active and enabled, not
        // just while an image is set.
        get { return terminal != null && terminal.displayingPersistentImage != null && terminal.terminalUIScreen.isActiveAndEnabled; }
    }

    /// <summary>Keeps the radar image on the screen after the player has
    /// left the terminal, while they are in the ship.</summary>
    private void LeaveRadarOn()
    {
        GameObject ui = terminal.terminalUIScreen.gameObject;
        // The radar stays on only while the config asks for it, an image is set and the local
        // player is alive in the ship; otherwise a screen we switched on is switched off again.
        if (Plugin.KeepRadarOn.Value && terminal.displayingPersistentImage != null && LocalPlayerInShip())
        {
            radarLeftOn = true;
            if (!ui.activeSelf)
            {
                ui.SetActive(true);
            }

            // The input field must not take key presses while the
            // player is not at the terminal.
            if (screen.isFocused)
            {
                screen.DeactivateInputField(false);
            }

            EventSystem events = EventSystem.current;
            if (events != null && events.currentSelectedGameObject == screen.gameObject)
            {
                // Clearing the event system's selection stops the field from being reselected and
                // taking keys while the player is away.
                events.SetSelectedGameObject(null);
            }
        }
        else if (radarLeftOn)
        {
            radarLeftOn = false;
            ui.SetActive(false);
        }
    }

    private static bool LocalPlayerInShip()
    {
        PlayerControllerB local = GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
        // A dead or missing local player counts as not in the ship, so the radar screen is turned
        // off.
        return local != null && !local.isPlayerDead && local.isInHangarShipRoom;
    }
}
