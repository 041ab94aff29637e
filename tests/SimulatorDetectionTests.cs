/*
 * These tests write simulator install keys into the current user's registry and check the path map
 * that SimulatorDetection.GetSimulatorPaths returns. The constructor and Dispose both delete every
 * tree in Keys, which passes false so that a missing tree does not throw.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Xunit;
using XMLToolsInstaller;
using Sim = XMLToolsInstaller.SimulatorDetection.SimulatorVersion;

// Runs against Mono's per-user registry store; every key written here is removed again.
public class SimulatorDetectionTests : IDisposable
{
    const string Games = @"Software\Microsoft\Microsoft Games\";
    static readonly string[] Keys =
    {
        Games + "Flight Simulator", Games + "Flight Simulator - Steam Edition", @"Software\LockheedMartin",
        @"Software\Lockheed Martin\Prepar3D v2", @"Software\Lockheed Martin\Prepar3D v3",
        @"Software\Lockheed Martin\Prepar3D v4", @"Software\Lockheed Martin\Prepar3D v5",
    };

    public SimulatorDetectionTests() { Dispose(); }

    public void Dispose()
    {
        foreach (string key in Keys) Registry.CurrentUser.DeleteSubKeyTree(key, false);
    }

    static void Set(string key, string name, object value)
    {
        using (RegistryKey created = Registry.CurrentUser.CreateSubKey(key)) created.SetValue(name, value);
    }

    [Fact]
    public void BoxedFsxBesidePrepar3DGetsCleanedPathsAndEmptyPathsAreDropped()
    {
        Set(Games + @"Flight Simulator\10.0", "AppPath", @"C:\FSX\");
        // The value ends in a NUL character, and the expected path comes back without it.
        Set(@"Software\Lockheed Martin\Prepar3D v4", "AppPath", "D:\\P3D\0");
        // An empty AppPath produces no P3Dv5 entry at all.
        Set(@"Software\Lockheed Martin\Prepar3D v5", "AppPath", "");

        Assert.Equal(new Dictionary<Sim, string> { { Sim.FSX, @"C:\FSX\" }, { Sim.P3Dv4, @"D:\P3D\" } }, SimulatorDetection.GetSimulatorPaths());
    }

    [Fact]
    public void SteamEditionCoExistenceDecidesWhichKeysAreRead()
    {
        Set(Games + @"Flight Simulator\10.0", "AppPath", @"C:\Shared\");
        Set(Games + @"Flight Simulator - Steam Edition\10.0", "AppPath", @"C:\Steam\");

        // With Co-Existence set to 1, the boxed and Steam keys are read separately, and each gives
        // its own path.
        Set(Games + "Flight Simulator - Steam Edition", "Co-Existence", 1);
        Assert.Equal(new Dictionary<Sim, string> { { Sim.FSX, @"C:\Shared\" }, { Sim.FSX_SE, @"C:\Steam\" } }, SimulatorDetection.GetSimulatorPaths());

        Set(Games + "Flight Simulator - Steam Edition", "Co-Existence", 0);
        // With Co-Existence set to 0, only the boxed key's path is reported, as FSX_SE_AS_FSX, and
        // the Steam key's path is ignored.
        Assert.Equal(new Dictionary<Sim, string> { { Sim.FSX_SE_AS_FSX, @"C:\Shared\" } }, SimulatorDetection.GetSimulatorPaths());
    }
}
