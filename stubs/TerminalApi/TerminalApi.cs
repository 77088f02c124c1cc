/*
 * Stand-in for the TerminalApi mod: the list of the commands other plug-ins register through it,
 * each with the node its keyword triggers and its description.
 */
using System.Collections.Generic;

namespace TerminalApi
{
    public static class TerminalApi
    {
        public static List<CommandInfo> CommandInfos = new List<CommandInfo>();
    }

    public sealed class CommandInfo
    {
        public TerminalNode TriggerNode { get; set; }

        public string Description { get; set; }
    }
}
