/*
 * Declares the attribute in the runtime's namespace so assembly attributes can name each game
 * assembly to reach.
 */
using System;

// Lets this plugin reach the game's non-public members.
namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    sealed class IgnoresAccessChecksToAttribute : Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName)
        {
        }
    }
}
