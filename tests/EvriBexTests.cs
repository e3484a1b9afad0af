/*
 * Loads EvriBexMod the way MelonLoader does, through the assembly's MelonInfo attribute, and reads
 * the load line it writes to standard output.
 */
using System;
using System.IO;
using System.Reflection;
using EvriBex;
using MelonLoader;
using Xunit;

public class EvriBexTests
{
    [Fact]
    public void LoadedModLogsItsNameAndVersion()
    {
        MelonInfoAttribute info = typeof(EvriBexMod).Assembly.GetCustomAttribute<MelonInfoAttribute>();
        var mod = (MelonMod)Activator.CreateInstance(info.ModType);
        mod.Info = info;
        mod.LoggerInstance = new MelonLogger.Instance(info.Name);

        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try { mod.OnInitializeMelon(); }
        finally { Console.SetOut(console); }

        Assert.Equal("[Hellion's Core] Hellion's Core v1.0.0 loaded." + Environment.NewLine, output.ToString());
    }
}
