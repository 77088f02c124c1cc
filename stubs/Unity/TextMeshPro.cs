/*
 * Stand-in for TextMeshPro: a text component laid out in a monospaced grid, and the input field.
 * TMP_Text places each character of its text (rich-text tags take no room, colour tags colour what
 * they wrap, indent tags move the text that follows to their column) in cells fontSize * 0.6 wide
 * and fontSize * 1.2 high, wrapping lines at the rect's width between words, and reports them
 * through textInfo. TMP_InputField shows its text with a zero-width space after it, as the real
 * field does, and handles a key event in KeyPressed: typing, deleting, and submitting on Return
 * or keypad Enter.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
        public int index;
        public int lineNumber;
        public float origin;
        public float xAdvance;
        public float ascender;
        public float descender;
        public float pointSize;
        public bool isVisible;
        public Color color;
    }

    public sealed class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
    }

    public class TMP_Text : MaskableGraphic
    {
        private string content = "";
        private float size = 36f;
        private TMP_TextInfo info;

        public string text
        {
            get => content;
            set
            {
                content = value ?? "";
                info = null;
            }
        }

        public float fontSize
        {
            get => size;
            set
            {
                size = value;
                info = null;
            }
        }

        /// <summary>Left, top, right and bottom.</summary>
        public Vector4 margin { get; set; }

        /// <summary>
        /// Reading textInfo after a change to text or fontSize lays the text out at once.
        /// TextMeshPro refreshes textInfo only when it rebuilds the mesh, during the frame or in
        /// ForceMeshUpdate, so there it can lag behind a change.
        /// </summary>
        public TMP_TextInfo textInfo => info ??= Layout();

        public float preferredHeight => textInfo.lineCount * fontSize * 1.2f;

        /// <summary>
        /// Both arguments are ignored and the layout is always rebuilt. TextMeshPro skips an
        /// inactive object unless ignoreActiveState is true.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) => info = Layout();

        private TMP_TextInfo Layout()
        {
            float advance = fontSize * 0.6f;
            int perLine = Math.Max(1, (int)((rectTransform.rect.width - margin.x - margin.z) / advance));
            var placed = new List<TMP_CharacterInfo>();
            var outer = new Stack<Color>();
            Color painted = color;
            int line = 0;
            int column = 0;
            int indent = 0;
            int lineStart = 0;
            for (int at = 0; at < content.Length; at++)
            {
                char ch = content[at];
                int close = ch == '<' ? content.IndexOf('>', at) : -1;
                // Any <...> with no other < inside it is hidden, whatever its name. TextMeshPro
                // prints an unrecognised tag as text, and gives tags such as b, i and size effects
                // that this stub drops.
                if (close > at && content.IndexOf('<', at + 1, close - at - 1) < 0)
                {
                    string tag = content.Substring(at + 1, close - at - 1);
                    if (tag.StartsWith("color=", StringComparison.Ordinal))
                    {
                        outer.Push(painted);
                        ColorUtility.TryParseHtmlString(tag.Substring(6).Trim('"'), out painted);
                    }
                    else if (tag == "/color" && outer.Count > 0)
                    {
                        painted = outer.Pop();
                    }
                    else if (tag.StartsWith("indent=", StringComparison.Ordinal))
                    {
                        string value = tag.Substring(7);
                        float units = value.EndsWith("%", StringComparison.Ordinal)
                            ? float.Parse(value.TrimEnd('%'), CultureInfo.InvariantCulture) / 100f * perLine * advance
                            : float.Parse(value, CultureInfo.InvariantCulture);
                        indent = Math.Min(perLine - 1, (int)Math.Ceiling(units / advance));
                        column = Math.Max(column, indent);
                    }
                    else if (tag == "/indent")
                    {
                        indent = 0;
                    }
                    at = close;
                    continue;
                }

                bool takesRoom = ch != '\n' && ch != '\u200B';
                if (takesRoom && column >= perLine)
                {
                    // A word that does not fit moves to the next line whole, after the line's last space.
                    int space = placed.Count > lineStart
                        ? placed.FindLastIndex(placed.Count - 1, placed.Count - lineStart, before => before.character == ' ')
                        : -1;
                    line++;
                    column = indent;
                    lineStart = placed.Count;
                    if (ch != ' ' && space >= 0)
                    {
                        for (int moved = space + 1; moved < placed.Count; moved++)
                        {
                            placed[moved] = Place(placed[moved], line, column++);
                        }
                        lineStart = space + 1;
                    }
                }
                placed.Add(Place(new TMP_CharacterInfo { character = ch, index = at, isVisible = ch > ' ' && ch != '\u200B', color = painted }, line, column));
                if (ch == '\n')
                {
                    line++;
                    column = indent;
                    lineStart = placed.Count;
                }
                else if (takesRoom)
                {
                    column++;
                }
            }

            return new TMP_TextInfo
            {
                characterInfo = placed.ToArray(),
                characterCount = placed.Count,
                lineCount = placed.Count == 0 ? 0 : line + 1,
            };
        }

        private TMP_CharacterInfo Place(TMP_CharacterInfo character, int line, int column)
        {
            float advance = fontSize * 0.6f;
            // The top margin is not applied to the baseline, and neither top nor bottom margin
            // enters preferredHeight. TextMeshPro takes all four margins into account.
            float baseline = -line * fontSize * 1.2f - fontSize * 0.8f;
            bool takesRoom = character.character != '\n' && character.character != '\u200B';
            character.lineNumber = line;
            character.origin = margin.x + column * advance;
            character.xAdvance = margin.x + (column + (takesRoom ? 1 : 0)) * advance;
            character.ascender = baseline + fontSize * 0.8f;
            character.descender = baseline - fontSize * 0.2f;
            character.pointSize = fontSize;
            return character;
        }
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        private string shown = "";
        private int caret;

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        protected enum EditState
        {
            Continue,
            Finish,
        }

        public TMP_Text textComponent { get; set; }

        public SubmitEvent onSubmit { get; } = new SubmitEvent();

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

        public bool richText { get; set; } = true;

        public bool onFocusSelectAll { get; set; } = true;

        public bool restoreOriginalTextOnEscape { get; set; } = true;

        public bool customCaretColor { get; set; }

        public Color caretColor { get; set; }

        public bool isFocused { get; private set; }

        public string text
        {
            get => shown;
            set
            {
                if (value != shown)
                {
                    SetTextWithoutNotify(value);
                    onValueChanged.Invoke(shown);
                }
            }
        }

        /// <summary>The caret; setting it moves the selection anchor with it.</summary>
        public int stringPosition
        {
            get => caret;
            set => caret = selectionStringAnchorPosition = Mathf.Clamp(value, 0, shown.Length);
        }

        public int selectionStringAnchorPosition { get; set; }

        public void SetTextWithoutNotify(string value)
        {
            shown = value ?? "";
            if (textComponent != null)
            {
                textComponent.text = shown + "\u200B";
            }
            stringPosition = caret;
        }

        public void ActivateInputField() => isFocused = true;

        public void DeactivateInputField(bool clearSelection = false) => isFocused = false;

        public void ForceLabelUpdate() => textComponent?.ForceMeshUpdate();

        /// <summary>Hands a key event to the field while it has the focus.</summary>
        public void ProcessEvent(Event key)
        {
            if (isFocused && interactable)
            {
                KeyPressed(key);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected EditState KeyPressed(Event evt)
        {
            // Only Return, keypad Enter, Backspace, Delete and typed characters are handled.
            // Arrows, Home, End, Escape and shortcuts do nothing, and typing never replaces a
            // selection as it does in TextMeshPro's field.
            switch (evt.keyCode)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    onSubmit.Invoke(shown);
                    return EditState.Finish;
                case KeyCode.Backspace:
                    if (caret > 0)
                    {
                        int at = caret - 1;
                        text = shown.Remove(at, 1);
                        stringPosition = at;
                    }
                    return EditState.Continue;
                case KeyCode.Delete:
                    if (caret < shown.Length)
                    {
                        text = shown.Remove(caret, 1);
                    }
                    return EditState.Continue;
            }

            if (!evt.control && !evt.command && evt.character >= ' ' && evt.character != 127)
            {
                int at = caret + 1;
                text = shown.Insert(caret, evt.character.ToString());
                stringPosition = at;
            }
            return EditState.Continue;
        }
    }
}
