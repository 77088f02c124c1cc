/*
 * Stand-in for the InteractiveTerminalAPI mod: the applications other plug-ins register with it,
 * by the command that opens each.
 */
using System.Collections.Generic;

namespace InteractiveTerminalAPI.UI
{
    public static class InteractiveTerminalManager
    {
        public static Dictionary<string, object> registeredApplications = new Dictionary<string, object>();
    }
}
