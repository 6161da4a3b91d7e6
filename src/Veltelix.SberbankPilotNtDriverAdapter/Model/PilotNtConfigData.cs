/*
 * Holds driver settings that SetConfigData sends as a string of Name=1 or Name=0 pairs ending in
 * semicolons, such as ShowScreens=1;PinpadLog=1;.
 */
namespace Veltelix.SberbankPilotNtDriverAdapter.Model
{
    /// <summary>
    /// Объект конфигурации.
    /// </summary>
    public class PilotNtConfigData
    {
        public bool ShowScreens { get; set; } = true;

        public bool PinpadLog { get; set; } = true;
    }
}
