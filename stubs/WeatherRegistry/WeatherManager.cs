/*
 * Stand-in for the WeatherRegistry mod: the weather names other plug-ins register for a moon, and
 * the name of a moon's current weather, or null where none is registered.
 */
using System.Collections.Generic;

namespace WeatherRegistry
{
    public static class WeatherManager
    {
        public static Dictionary<SelectableLevel, string> CurrentWeathers = new Dictionary<SelectableLevel, string>();

        public static string GetCurrentWeatherName(SelectableLevel level) =>
            CurrentWeathers.TryGetValue(level, out string name) ? name : null;
    }
}
