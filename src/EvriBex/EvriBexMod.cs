/*
 * Writes a single load message with the mod's version when MelonLoader initialises the mod.
 */
using MelonLoader;

namespace EvriBex
{
    public sealed class EvriBexMod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            LoggerInstance.Msg("Hellion's Core v" + Info.Version + " loaded.");
        }
    }
}
