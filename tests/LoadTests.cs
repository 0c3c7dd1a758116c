/*
 * Tests of plugin startup. The first test reads the booted world's log and config file and checks
 * that every Harmony patch class in the plugin assembly has really patched its target under the
 * plugin's id. The second test starts a separate host process in a temporary folder with a config
 * file written beforehand, and checks that the value in the file counts and that the missing
 * entries are filled in.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace BriteTia.Tests;

public class LoadTests
{
    public LoadTests() => World.Boot();

    [Fact]
    public void AwakeBindsTheConfigPatchesEveryClassAndLogs()
    {
        Assert.Contains("Info: BriteTia 0.1.1 laddad.", World.Log);
        var cfg = File.ReadAllText("BepInEx/config/obridor.armory.cfg");
        // Multiline lets ^ match at the start of every line, so this counts the entries of the
        // form "name = value" and expects ten.
        Assert.Equal(10, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
        foreach (var type in typeof(Plugin).Assembly.GetTypes())
        {
            // One patch can spread its target over several HarmonyPatch attributes, so the first
            // type, method name and argument types found among them are put together to look the
            // method up.
            var info = type.GetCustomAttributes<HarmonyPatch>().Select(a => a.info).ToList();
            if (info.Count == 0) continue;
            var method = AccessTools.Method(info.First(i => i.declaringType != null).declaringType,
                info.First(i => i.methodName != null).methodName, info.FirstOrDefault(i => i.argumentTypes != null)?.argumentTypes);
            // When the method was never patched, GetPatchInfo returns null and ?. carries it
            // through, so the comparison with true fails with the class name as the message.
            Assert.True(Harmony.GetPatchInfo(method)?.Owners.Contains(Plugin.Guid) == true, type.Name);
        }
    }

    [Fact]
    public void AValueWrittenInTheConfigCountsOnTheNextStart()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var cfg = Path.Combine(dir, "BepInEx", "config", "obridor.armory.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(cfg));
        File.WriteAllText(cfg, "[Nuke]\nEnabled = false\n");
        // The temporary folder is the working directory, so the host reads the config written
        // above; closing stdin after "status" lets the host finish.
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true,
        };
        using var host = Process.Start(start);
        host.StandardInput.WriteLine("status");
        host.StandardInput.Close();
        var output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.Contains("19 ObriDor-vapen registrerade.", output);
        Assert.DoesNotContain("[Error", output);
        var written = File.ReadAllText(cfg);
        // The file keeps the value written in it and gains the other entries with their defaults,
        // such as ShopFirst.
        Assert.Contains("Enabled = false", written);
        Assert.Contains("ShopFirst = true", written);
    }
}
