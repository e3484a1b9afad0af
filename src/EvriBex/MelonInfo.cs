/*
 * Registers EvriBexMod with MelonLoader, which finds a mod only through this assembly attribute and
 * reads the mod's name, version and author from it.
 */
using EvriBex;
using MelonLoader;

[assembly: MelonInfo(typeof(EvriBexMod), "Hellion's Core", "1.0.0", "EvriBex")]
