using Xunit;
using static Tests.Example;

namespace Tests;

// One test per job in the jobs list, each through the plugin as the example joins it.
public class JobTests
{
    [Fact]
    public void Load_WritesEveryConfigSectionAndLogs()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Passing a fresh folder lets the test read back the config file the run wrote there.
        Assert.Contains("PeakTrolls 0.7.0 loaded", Run("", folder));
        var config = File.ReadAllText(Path.Combine(folder, "BepInEx/config/norraren.peaktrolls.cfg"));
        foreach (var section in new[] { "Keys", "Charges (host decides)", "Strength (host decides)", "Aiming", "General (host decides)", "General", "Testing" })
            Assert.Contains($"[{section}]", config);
    }

    [Fact]
    public void Slip_DropsTheLookedAtPlayerAndUsesTheCharge()
    {
        // Slip starts with one charge: the first UpArrow slips Ana and leaves Slip 0, and the
        // second is refused.
        var output = Run("look Ana; UpArrow; UpArrow");
        Assert.Contains("Ana falls for 4 s", output);
        Assert.Contains("| Slip → Ana", output);
        Assert.Contains("↑ Slip 0", output);
        Assert.Contains("No Slip left until the next campfire", output);
    }

    [Fact]
    public void Reverse_FlipsTheVictimsMovementAndButtons()
    {
        // As Ana, W and Mouse0 sample as backward movement and the secondary button. The 6 on
        // screen fits RuleTests, where the reversal still holds after 5 seconds but not after 6.
        var output = Run("DownArrow; as Ana; W Mouse0");
        Assert.Contains("Reverse → Ana", output);
        Assert.Contains("input: move (0, -1) primary False secondary True", output);
        Assert.Contains("| CONTROLS REVERSED 6", output);
    }

    [Fact]
    public void Shove_PushesAwayAndUp()
    {
        // The push on Ana points away from Me along +z and also upward, and is applied at Ana's
        // position.
        var output = Run("RightArrow");
        Assert.Contains("Ana falls for 0.6 s", output);
        Assert.Contains("Ana is pushed with (0, 60, 100) at (0, 1, 10)", output);
        Assert.Contains("| Shove → Ana", output);
    }

    [Fact]
    public void Swap_AsHostWarpsBoth()
    {
        // The 1 picks Ana, and the two trade positions: (0, 1, 0) for (0, 1, 10).
        var output = Run("LeftArrow; 1");
        Assert.Contains("Ana warps to (0, 1, 0)", output);
        Assert.Contains("Me warps to (0, 1, 10)", output);
        // Only the text after the swap message is searched, so the count checked is the one shown
        // after the swap.
        Assert.Contains("← Swap 0", output.Split("Swapped with Ana")[1]);
    }

    [Fact]
    public void GhostSwap_WhileDownTradesTwoOthers()
    {
        // With Me down, the swap trades two others: the first 1 picks Ana, and the second picks
        // Bo, who then heads the list.
        var output = Run("down Me; LeftArrow; 1; 1");
        Assert.Contains("| Swap Ana with who?", output);
        Assert.Contains("Ana warps to (6, 1, 10)", output);
        Assert.Contains("Bo warps to (0, 1, 10)", output);
        Assert.Contains("| Swapped Ana and Bo", output);
    }

    [Fact]
    public void TargetFromAnywhere_PickGetsThePower()
    {
        // With no one looked at, UpArrow asks for a target, and 2 picks Bo from the second row.
        var output = Run("look sky; UpArrow; 2");
        Assert.Contains("| Slip who?", output);
        Assert.Contains("Bo falls for 4 s", output);
    }

    [Fact]
    public void HostDecides_ChargesChangeAndGuestsUseTheRoomValues()
    {
        // Ana sees the host's Swap count of 3, but her own SlipSeconds of 7 is ignored: her slip
        // on Me lasts the room's 4 s.
        var output = Run("set Charges (host decides) Swap 3; as Ana; look Me; set Strength (host decides) SlipSeconds 7; UpArrow");
        Assert.Contains("| Swap charges set to 3", output);
        Assert.Contains("← Swap 3", output);
        Assert.Contains("Me falls for 4 s", output);
    }

    [Fact]
    public void Campfire_Recharges()
    {
        var output = Run("UpArrow; campfire; UpArrow");
        Assert.Contains("| Campfire lit: powers recharged", output);
        // The single Slip charge is spent, the campfire refills it, and the second slip also
        // lands.
        Assert.Equal(2, output.Split("Ana falls for 4 s").Length - 1);
    }

    [Fact]
    public void VictimNotice_NamesTheSenderOnlyWhenTheHostSaysSo()
    {
        var output = Run("UpArrow; as Ana; as Me; set General (host decides) ShowWhoDidIt true; RightArrow; as Ana");
        Assert.Contains("| Someone made you slip", output);
        Assert.Contains("| Me shoved you", output);
    }

    [Fact]
    public void Hud_ShowsBarListAndToastForThreeSeconds()
    {
        // Waiting 3 seconds clears the shove notice. The swap list then opens on Ana, and
        // DownArrow moves the marker to Bo.
        var output = Run("RightArrow; wait 3; look sky; LeftArrow; DownArrow");
        Assert.Contains("| ↑ Slip 1    ↓ Reverse 2    ← Swap 1    → Shove 2\n| Shove → Ana\n", output);
        Assert.EndsWith("""
            | ↑ Slip 1    ↓ Reverse 2    ← Swap 1    → Shove 2
            | Swap with who?
            |    1. Ana
            | ▶ 2. Bo
            |    3. Bot
            | ↑↓ pick   ← or Enter confirm   1-9 quick pick   → or Esc cancel

            """, output);
    }

    [Fact]
    public void OpenList_BlocksMovementUntilCancelled()
    {
        // While the list is open, W gives no movement; after Escape closes it, W moves forward.
        var output = Run("LeftArrow; W; Escape; W");
        Assert.Contains("input: move (0, 0) primary False secondary False\n| ↑", output);
        Assert.Contains("input: move (0, 1) primary False secondary False", output);
    }
}
