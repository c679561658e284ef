// Part of the stand-ins, not of any outside product: reads the appSettings values the stand-ins
// use from the program's configuration file each time. Mono's cached ConfigurationManager.AppSettings
// does not reliably show values saved to that file while the program runs (the service saves its
// logging switches there), and can come back empty after a refresh.
using System.Configuration;

namespace Obrotro.LTSRAssistant.Stubs
{
    internal static class StandInSettings
    {
        public static string Get(string key)
        {
            KeyValueConfigurationElement element = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings[key];
            return element == null ? null : element.Value;
        }
    }
}
