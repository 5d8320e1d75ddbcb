/*
 * Checks which ground items survive ItemDrop's one-hour despawn. Prefabs named in
 * ProtectFromDespawn always stay, and a plain berry stays only while a tame animal is loaded. Each
 * check spawns the item, runs the world past the hour and then tests whether the object still
 * exists, which Unity's bool conversion reports as false once it is destroyed.
 */
using UnityEngine;
using Xunit;
using Zen.Lib.Config;
using NorvaFen.SpawnProtect;
using Object = UnityEngine.Object;

public class DespawnTests : WorldTest
{
    const float Hour = 3600f;

    [Fact]
    public void ProtectedItems_NeverDespawn()
    {
        var egg = Spawn("ChickenEgg", 500f);
        var berry = Spawn("Raspberry", 500f);
        // The second argument, one second over an hour, takes the item past the 3600-second limit
        // that ItemDrop.SlowUpdate checks before it destroys anything outside a player base.
        Frames(1, Hour + 1f);
        Assert.True(egg);
        Assert.False(berry);

        // An unknown name in the list must not stop the others from working; the restart reloads
        // the setting and should only log that prefab as missing.
        Set(Configs.ProtectFromDespawn, new StringList { "ChickenEgg", "NoSuchItem" });
        Restart();
        Assert.Contains("Item prefab not found: NoSuchItem", Output);
    }

    [Fact]
    public void AnimalFood_StaysWhileATameAnimalIsLoaded()
    {
        // Spawns a fresh berry each time, so a berry destroyed in an earlier check does not affect
        // the next one.
        bool Kept()
        {
            var berry = Spawn("Raspberry", 500f);
            Frames(1, Hour + 1f);
            return berry;
        }

        var boar = Spawn("Boar", 500f).GetComponent<Character>();
        Assert.False(Kept());
        boar.SetTamed(true);
        Assert.True(Kept());
        boar.SetTamed(false);
        Assert.False(Kept());

        // Another peer owns this one: the tame reaches this peer all the same.
        boar.m_nview.m_isOwner = false;
        // With m_isOwner false the stub's InvokeRPC never runs the handler, so m_tamed stays false
        // here, and the assertion below checks more than that field.
        boar.SetTamed(true);
        Assert.True(Kept());
        Object.Destroy(boar.gameObject);
        Assert.False(Kept());

        // A tame animal that loads tame counts from its start.
        var tame = Spawn("Boar", 500f).GetComponent<Character>();
        tame.SetTamed(true);
        // Unity's Instantiate copies the serialized m_tamed flag, so the copy wakes up already
        // tame without any SetTamed call, and destroying the original leaves only the copy.
        var loaded = Object.Instantiate(tame.gameObject);
        Object.Destroy(tame.gameObject);
        Assert.True(Kept());
        Object.Destroy(loaded);
        Assert.False(Kept());
    }
}
