using System.Linq;
using HarmonyLib;
using UnityEngine;
using WelbeNix;
using Xunit;

// Harmony patches and the stand-in's engine are global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LoadTests
{
    [Fact]
    public void InitModPatchesAndFirstCameraUpdateCreatesManagerThatReadsTheXml()
    {
        GameHost host = GameHost.Start();
        Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(vp_FPCamera), "Update")).Prefixes);

        host.Frames(1);
        VehicleCameraCycle manager = VehicleCameraCycle.Instance;
        Assert.NotNull(manager);
        Assert.Equal(HideFlags.HideAndDontSave, manager.gameObject.hideFlags);

        host.Vehicle.Mount(host.Player, 0);
        host.Frames(1);
        // The cinematic mode comes from CameraConfigs.xml.
        Assert.Contains(manager.cameraModes, m => m.modeType == VehicleCameraModeType.CinematicCamera);
    }
}
