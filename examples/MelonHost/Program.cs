/*
 * Plays MelonLoader's part for EvriBex: reads the MelonInfo attribute from the mod's assembly,
 * creates the type it names, hands the mod its Info and a logger named after it, and calls
 * OnInitializeMelon, which prints the load line.
 */
using System;
using System.Reflection;
using MelonLoader;

MelonInfoAttribute info = Assembly.Load("EvriBex").GetCustomAttribute<MelonInfoAttribute>();
var mod = (MelonMod)Activator.CreateInstance(info.ModType);
mod.Info = info;
mod.LoggerInstance = new MelonLogger.Instance(info.Name);
mod.OnInitializeMelon();
