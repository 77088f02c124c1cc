/*
 * Holds the colour sets and applies the chosen one. Current resolves the configured name,
 * FormatPrompt and Highlight wrap text in TextMeshPro colour tags, and Apply sets up the
 * terminal's input field so those tags render.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LinuxTerminal
{
    // The look of the machine, and the colours it comes in. "user" colours
    // the user and host, "directory" the path inside the prompt.
    internal sealed class Theme
    {
        internal static readonly string[] Names = { "ubuntu", "dracula", "gruvbox", "green", "vanilla" };

        private static readonly Dictionary<string, Theme> All = new Dictionary<string, Theme>
        {
            { "ubuntu", new Theme("#EEEEEC", "#8AE234", "#729FCF") },
            { "dracula", new Theme("#F8F8F2", "#50FA7B", "#BD93F9") },
            { "gruvbox", new Theme("#EBDBB2", "#B8BB26", "#83A598") },
            { "green", new Theme("#33FF66", "#CCFFCC", "#99FFCC") },
            // The game's own colours.
            { "vanilla", new Theme(null, null, null) },
        };

        /// <summary>
        /// An unknown or misspelt configured name falls back to ubuntu instead of failing.
        /// </summary>
        internal static Theme Current
        {
            get
            {
                Theme theme;
                return All.TryGetValue(Plugin.ThemeName.Value, out theme) ? theme : All["ubuntu"];
            }
        }

        private readonly string foreground;
        private readonly string user;
        private readonly string directory;

        private Theme(string foreground, string user, string directory)
        {
            this.foreground = foreground;
            this.user = user;
            this.directory = directory;
        }

        /// <summary>
        /// The combined {user}@{host} is replaced first so it gets a single colour span; only
        /// placeholders left over on their own are painted one by one. The trailing space separates
        /// the prompt from typed input.
        /// </summary>
        internal string FormatPrompt(string userName, string host, string dir)
        {
            return Plugin.PromptFormat.Value
                      .Replace("{user}@{host}", Paint(userName + "@" + host, user))
                      .Replace("{user}", Paint(userName, user))
                      .Replace("{host}", Paint(host, user))
                      .Replace("{dir}", Paint(dir, directory)) + " ";
        }

        internal string Highlight(string text)
        {
            return Paint(text, user);
        }

        /// <summary>
        /// Rich text is switched on so Paint's tags render. The foreground colour is applied only
        /// when the theme has one that parses, so vanilla leaves the game's colours alone. The
        /// caret is made transparent in every theme.
        /// </summary>
        internal static void Apply(Terminal terminal)
        {
            var screen = terminal.screenText;
            screen.richText = true;
            screen.onFocusSelectAll = false;
            screen.restoreOriginalTextOnEscape = false;

            Color color;
            if (Current.foreground != null && ColorUtility.TryParseHtmlString(Current.foreground, out color))
            {
                screen.textComponent.color = color;
                if (terminal.topRightText != null) terminal.topRightText.color = color;
                if (terminal.terminalLight != null) terminal.terminalLight.color = color;
            }
            screen.customCaretColor = true;
            screen.caretColor = Color.clear;
        }

        /// <summary>
        /// A null colour returns the text unchanged, which keeps vanilla prompts and uncoloured
        /// table cells free of tags.
        /// </summary>
        internal static string Paint(string text, string color)
        {
            return color == null ? text : "<color=" + color + ">" + text + "</color>";
        }
    }
}
