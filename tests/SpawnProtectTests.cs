/*
 * Tests for spawn protection around fires: the PlayerBase areas of placed pieces, radii of lit
 * fires, max fuel overrides and the perimeter ring markers. Protection is probed by asking whether
 * a point on the x axis lies inside any PlayerBase effect area. Results are checked after a few
 * frames so the plug-in's per-frame updates have run.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using Zen.Lib.Config;
using NorvaFen.SpawnProtect;

public class SpawnProtectTests : WorldTest
{
    /// <summary>
    /// Each protected piece carries its area on a child named PlayerBase; if Find returns null,
    /// this throws.
    /// </summary>
    static EffectArea Area(GameObject piece) => piece.transform.Find("PlayerBase").GetComponent<EffectArea>();
    static bool Protected(float x) => EffectArea.IsPointInsideArea(new Vector3(x, 0f, 0f), EffectArea.Type.PlayerBase);

    [Fact]
    public void FireMustBeLit_OnlyFiresAndSmeltersKeepBaseAreas()
    {
        var workbench = Place("piece_workbench", 100f);
        var smelter = Place("smelter", 200f);
        // Selecting a piece creates the placement ghost, whose area has to stay inactive so a
        // preview protects no ground.
        LocalPlayer.SetSelectedPiece(ZNetScene.instance.GetPrefab("piece_walltorch").GetComponent<Piece>());
        Assert.False(Area(LocalPlayer.m_placementGhost).isActiveAndEnabled);
        Frames(1);
        // After one frame the workbench's area is gone from the global list, so its spot is
        // unprotected.
        Assert.DoesNotContain(Area(workbench), EffectArea.s_allAreas);
        Assert.False(Protected(100f));
        // The smelter keeps a 5 m area: 204 is 4 m from it and inside.
        Assert.Equal(5f, smelter.GetComponentInChildren<SphereCollider>().radius);
        Assert.True(Protected(204f));
        // A brazier gets no base object at all.
        Assert.Null(Place("piece_brazierfloor01", 300f).GetComponent<Fireplace>().m_playerBaseObject);

        // With the rule off a workbench protects again: 415 is 15 m from it.
        Set(Configs.FireMustBeLit, false);
        Place("piece_workbench", 400f);
        Frames(3);
        Assert.True(Protected(415f));
    }

    [Fact]
    public void FireMustBeLit_FireAreaIsActiveExactlyWhileItBurns()
    {
        // At 1.5 the torch area is expected to end between 17.9 and 18.1 m and the fire pit's
        // between 14.9 and 15.1 m.
        Set(Configs.LightRangePercent, 1.5f);
        var torch = Place("piece_walltorch", 100f).GetComponent<Fireplace>();
        // A high-quality flame switched off, as at low graphics quality, leaves the standard one.
        torch.m_enabledObjectHigh = new GameObject("_enabled_high");
        torch.m_enabledObjectHigh.SetActive(false);
        var pit = Place("fire_pit", 200f).GetComponent<Fireplace>();
        Frames(3);
        // Fires without fuel give no protection.
        Assert.False(Protected(100f));
        Assert.False(Protected(200f));
        torch.AddFuel(1f);
        pit.AddFuel(1f);
        Frames(3);
        Assert.True(Protected(117.9f));
        Assert.False(Protected(118.1f));
        Assert.True(Protected(214.9f));
        Assert.False(Protected(215.1f));
        // One step of the torch's seconds-per-fuel burns the single unit added, and both fires are
        // expected to be out.
        Frames(1, torch.m_secPerFuel);
        Frames(3);
        Assert.False(Protected(100f));
        Assert.False(Protected(200f));
    }

    [Fact]
    public void FuelOverride_SetsMaxFuelPerFirePrefab()
    {
        // Torches are expected at 3 max fuel; an unparseable value for fire_pit leaves 10 and logs
        // the line asserted below.
        Assert.Equal(3f, Place("piece_walltorch", 100f).GetComponent<Fireplace>().m_maxFuel);
        Assert.Equal(3f, Place("piece_groundtorch_wood", 100f).GetComponent<Fireplace>().m_maxFuel);
        Set(Configs.OverrideMaxFuel, new StringList { "fire_pit:lots" });
        Assert.Equal(10f, Place("fire_pit", 100f).GetComponent<Fireplace>().m_maxFuel);
        Assert.Contains("Unable to parse fuel value: fire_pit:lots", Output);
    }

    [Fact]
    public void Perimeter_GhostShowsStyledRingAndLitFiresInRangeShowTheirs()
    {
        var near = Place("piece_walltorch", 20f).GetComponent<Fireplace>();
        var far = Place("piece_walltorch", 60f).GetComponent<Fireplace>();
        var unlit = Place("piece_walltorch", -20f);
        near.AddFuel(1f);
        far.AddFuel(1f);
        Frames(3);
        // A fire's range counts as shown only when both the ring and its pulse child are active.
        bool Shown(Component fire) => fire.transform.Find("LitAreaMarker").gameObject.activeSelf
            && fire.transform.Find("LitAreaMarker_Pulse").gameObject.activeSelf;
        // Without a placement ghost no rings show.
        Assert.False(Shown(near));

        LocalPlayer.SetSelectedPiece(ZNetScene.instance.GetPrefab("piece_walltorch").GetComponent<Piece>());
        Frames(4);
        var ghostRing = LocalPlayer.m_placementGhost.transform.Find("LitAreaMarker");
        Assert.True(ghostRing.gameObject.activeSelf);
        var segment = ghostRing.GetComponent<CircleProjector>().m_segments.First();
        // The ghost ring's segments are scaled to 12/20 in z and tinted with green 0.65.
        Assert.Equal(12f / 20f, segment.transform.localScale.z);
        Assert.Equal(0.65f, segment.GetComponent<MeshRenderer>().material.color.g);
        // The visible range is 35, set in WorldTest; the torch at 20 lies inside it and the one at
        // 60 outside, and unlit fires never show.
        Assert.True(Shown(near));
        Assert.False(Shown(far));
        Assert.False(unlit.transform.Find("LitAreaMarker").gameObject.activeSelf);

        // s_heldKeys is static, so the finally block clears it to keep the held key out of other
        // tests.
        ZInput.s_heldKeys.Add(KeyCode.LeftAlt);
        try
        {
            // Holding LeftAlt hides the rings; the invert setting makes the held key show them
            // instead, and once the key is released they hide again.
            Frames(3);
            Assert.False(Shown(near));
            Set(Configs.PerimeterRangeHideKeyInvert, true);
            Frames(3);
            Assert.True(Shown(near));
        }
        finally
        {
            ZInput.s_heldKeys.Clear();
        }
        Frames(3);
        Assert.False(Shown(near));
    }

    [Fact]
    public void Perimeter_SoundFollowsItsVolume()
    {
        var torch = Place("piece_walltorch", 20f);
        Frames(2);
        var sound = torch.transform.Find("LitAreaMarker_Pulse/LitAreaMarker_SFX").GetComponent<AudioSource>();
        // The default volume is 0.3; a setting of 7 gives 0.7.
        Assert.Equal(0.3f, sound.volume);
        Set(Configs.PerimeterAudioVolume, 7);
        Frames(3);
        Assert.Equal(0.7f, sound.volume);
    }
}
