using System.Linq;
using MutagenicWilds;
using UnityEngine;
using Xunit;

namespace MutagenicWilds.Tests;

public class WorldTests
{
    [Fact]
    public void ACreatureSpawnedWithoutACommandIsRolled()
    {
        Host.Boot();
        var boar = Host.Spawn("Boar", new Vector3(3, 0, 3));
        Host.Seconds(2);
        var zdo = Host.Zdo(boar);
        Assert.Equal(1, zdo.GetInt("pm_rolled"));
        Assert.NotNull(zdo.GetString("pm_mut"));
    }
}
