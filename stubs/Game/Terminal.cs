/*
 * Stand-in for the game's ship terminal and its content types. The terminal does the game's part
 * plainly: using and quitting it, counting typed characters, parsing a submitted sentence against
 * the keywords (a verb with one of its nouns, a keyword's special result, a noun through its
 * default verb, a question's options; anything else a ParserError node), and loading a node:
 * its text, its image (a persistent one stays until loaded again) and its action, such as routing
 * to a moon or ordering an item.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public string terminalEvent = "";
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
    public bool overrideOptions;
    public bool isConfirmationNode;
    public int buyItemIndex = -1;
    public int buyRerouteToMoon = -1;
    public int shipUnlockableID = -1;
    public int creatureFileID = -1;
    public int storyLogFileID = -1;
    public int itemCost;
    public Texture displayTexture;
    public bool persistentImage;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];

    /// <summary>0 the opening page, 1 to 3 the parser's errors.</summary>
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
}

public class Terminal : MonoBehaviour
{
    public TMP_InputField screenText;
    public TextMeshProUGUI topRightText;
    public Light terminalLight;
    public Canvas terminalUIScreen;
    public RawImage terminalImage;
    public Scrollbar scrollBarVertical;
    public TerminalNodesList terminalNodes;
    public TerminalNode currentNode;
    public string currentText = "";
    public int textAdded;
    public bool modifyingText;
    public bool terminalInUse;
    public Texture displayingPersistentImage;
    public int numberOfItemsInDropship;
    public int groupCredits = 900;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        screenText.onSubmit.AddListener(text => OnSubmit());
        screenText.onValueChanged.AddListener(TextChanged);
        terminalUIScreen.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        GameNetworkManager.Instance.localPlayerController.inTerminalMenu = true;
        terminalUIScreen.gameObject.SetActive(true);
        LoadNewNode(terminalNodes.specialNodes[0]);
        screenText.ActivateInputField();
        screenText.Select();
    }

    /// <summary>
    /// The syncTerminalInUse argument is ignored in this stub, while the game uses it to decide
    /// whether leaving the terminal is also synced to the other players.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        terminalInUse = false;
        GameNetworkManager.Instance.localPlayerController.inTerminalMenu = false;
        screenText.DeactivateInputField();
        terminalUIScreen.gameObject.SetActive(false);
    }

    /// <summary>The quit action, bound to Escape and Tab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PressESC(InputAction.CallbackContext context)
    {
        if (terminalInUse)
        {
            QuitTerminal();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSubmit()
    {
        if (!terminalInUse || textAdded == 0)
        {
            return;
        }
        LoadNewNode(ParsePlayerSentence());
        screenText.ActivateInputField();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TextChanged(string newText)
    {
        if (modifyingText)
        {
            return;
        }
        textAdded = Math.Max(0, textAdded + newText.Length - currentText.Length);
        currentText = newText;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text;
        string typed = text.Substring(Math.Max(0, text.Length - textAdded));
        string[] words = typed.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
        {
            return terminalNodes.specialNodes[1];
        }

        if (currentNode != null && currentNode.overrideOptions)
        {
            return Option(currentNode.terminalOptions, Keyword(words[0])) ?? terminalNodes.specialNodes[1];
        }

        TerminalKeyword first = Keyword(words[0]);
        if (first == null)
        {
            return terminalNodes.specialNodes[1];
        }
        if (first.specialKeywordResult != null)
        {
            return first.specialKeywordResult;
        }
        if (first.isVerb)
        {
            return words.Length < 2 ? terminalNodes.specialNodes[2] :
                Option(first.compatibleNouns, Keyword(words[1])) ?? terminalNodes.specialNodes[3];
        }
        return first.defaultVerb == null ? terminalNodes.specialNodes[1] :
            Option(first.defaultVerb.compatibleNouns, first) ?? terminalNodes.specialNodes[1];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        modifyingText = true;
        screenText.text = node.clearPreviousText ? "\n\n\n" + node.displayText : screenText.text + "\n\n" + node.displayText;
        currentText = screenText.text;
        textAdded = 0;
        currentNode = node;

        if (node.displayTexture != null && node.persistentImage)
        {
            displayingPersistentImage = displayingPersistentImage == node.displayTexture ? null : node.displayTexture;
        }
        terminalImage.texture = displayingPersistentImage ?? node.displayTexture;
        terminalImage.enabled = terminalImage.texture != null;

        if (node.isConfirmationNode && node.itemCost <= groupCredits)
        {
            groupCredits -= node.itemCost;
            if (node.buyRerouteToMoon >= 0)
            {
                StartOfRound.Instance.ChangeLevel(node.buyRerouteToMoon);
            }
            if (node.buyItemIndex >= 0)
            {
                numberOfItemsInDropship++;
                Debug.Log("Ordered item " + node.buyItemIndex + " for $" + node.itemCost);
            }
        }
        modifyingText = false;
    }

    private TerminalKeyword Keyword(string word) =>
        Array.Find(terminalNodes.allKeywords, keyword => string.Equals(keyword.word, word, StringComparison.OrdinalIgnoreCase));

    private static TerminalNode Option(CompatibleNoun[] options, TerminalKeyword noun)
    {
        CompatibleNoun found = noun == null || options == null ? null : Array.Find(options, option => option.noun == noun);
        return found?.result;
    }
}
