/*
 * Each test runs a command script through the example and checks a limit or refusal the plugin
 * keeps. These cover charge counts and refills, clamped host settings, list wrapping, timed
 * reversal, which copy carries out a swap, which characters count as targets, and a setting read
 * back from disk.
 */
using Xunit;
using static Tests.Example;

namespace Tests;

// The rules and refusals that the jobs rest on.
public class RuleTests
{
    [Fact]
    public void NoChargesLeft_UntilASceneLoadRefills()
    {
        // Shove has three charges, so four presses give three notices. The scene load then
        // refills, and the next press makes the fourth notice.
        var output = Run("RightArrow; RightArrow; RightArrow; RightArrow; scene; RightArrow");
        Assert.Contains("No Shove left until the next campfire", output);
        Assert.Equal(4, output.Split("| Shove → Ana").Length - 1);
    }

    [Fact]
    public void HostChargeChange_IsClampedAndHandsOutOrTakesBack()
    {
        // With one Shove already used, setting the count to 1 leaves 0. Slip asked at 50 is
        // clamped to 20, and the unused charge becomes 20.
        var output = Run("RightArrow; set Charges (host decides) Shove 1; set Charges (host decides) Slip 50");
        Assert.Contains("| Shove charges set to 1", output);
        Assert.Contains("| Slip charges set to 20", output);
        Assert.EndsWith("| ↑ Slip 20    ↓ Reverse 2    ← Swap 1    → Shove 0\n| Slip charges set to 20\n", output);
    }

    [Fact]
    public void List_WrapsBothWaysAndDigitsPickAnyRow()
    {
        // The list holds Ana, Bo and Bot. UpArrow from row 1 wraps to row 3, DownArrow wraps back
        // to 1 and then moves to 2, and the digit 3 picks Bot.
        var output = Run("look sky; LeftArrow; UpArrow; DownArrow; DownArrow; 3");
        var highlighted = output.Split('\n').Where(l => l.StartsWith("| ▶"));
        Assert.Equal(new[] { "| ▶ 1. Ana", "| ▶ 3. Bot", "| ▶ 1. Ana", "| ▶ 2. Bo" }, highlighted);
        Assert.Contains("Swapped with Bot", output);
    }

    [Fact]
    public void ReversedControls_TurnNormalOnceTheTimeHasPassed()
    {
        // The controls are still reversed after 5 seconds and normal after 6.
        var output = Run("DownArrow; as Ana; wait 5; W; wait 1; W");
        Assert.Contains("input: move (0, -1)", output);
        Assert.EndsWith("input: move (0, 1) primary False secondary False\n", output);
    }

    [Fact]
    public void SwapAsGuest_ModdedTargetMovesItself()
    {
        // Ana's warp runs only once she takes the seat, when the events queued for her are
        // delivered.
        var output = Run("as Bo; LeftArrow; 2; as Ana");
        Assert.Contains("Bo warps to (0, 1, 10)", output);
        Assert.Contains("Ana warps to (6, 1, 10)", output);
        Assert.Contains("| Someone swapped places with you", output);
    }

    [Fact]
    public void SwapRelay_OnlyTheHostCarriesItOut()
    {
        // Bo's swap with the bot goes through Ana as host. In the second run the host seat returns
        // to Me before Ana takes her seat, so no warp happens.
        Assert.Contains("Bot warps to (6, 1, 10)", Run("host Ana; as Bo; LeftArrow; 3; as Ana"));
        Assert.DoesNotContain("Bot warps", Run("host Ana; as Bo; LeftArrow; 3; host Me; as Ana"));
    }

    [Fact]
    public void BotsAndZombies_AreTargetsOnlyAsTheSettingsSay()
    {
        // Bots are listed and zombies are not, until both settings are flipped.
        var output = Run("look sky; LeftArrow; Escape; set General TargetZombies true; set Testing TargetBots false; LeftArrow");
        var lists = output.Split("| Swap with who?");
        Assert.Contains("3. Bot", lists[1]);
        Assert.DoesNotContain("Zombie", lists[1]);
        Assert.Contains("3. Zombie", lists[2]);
        Assert.DoesNotContain("Bot", lists[2]);
    }

    [Fact]
    public void DeadPlayers_AreNoTargets()
    {
        // With Ana dead and bots off, Bo is the only other living player, which is too few for a
        // ghost swap.
        var output = Run("dead Ana; UpArrow; Escape; down Me; set Testing TargetBots false; LeftArrow");
        Assert.DoesNotContain("Ana falls", output);
        Assert.Contains("| Slip who?\n| ▶ 1. Bo", output);
        Assert.Contains("| A ghost swap needs two living players", output);
    }

    [Fact]
    public void Swap_RefusedOverUnloadedGroundAndWithoutHostOrTargetPlugin()
    {
        // The point (500, 1, 500) lies off the 100 by 100 ground. Later, with Bo as host and no
        // ptrolls tag on him, Ana's swap is refused as well.
        var output = Run("move Ana 500 1 500; LeftArrow; 1; host Bo; as Ana; LeftArrow; 2");
        Assert.Contains("| Ana is somewhere unloaded, can't swap there", output);
        Assert.Contains("| Swap needs the host or that player to have PeakTrolls", output);
        Assert.DoesNotContain("warps", output);
    }

    [Fact]
    public void Reverse_RefusedOnBotsAndPlayersWithoutThePlugin()
    {
        var output = Run("look Bot; DownArrow; look Bo; DownArrow");
        Assert.Contains("| Reverse only works on real players", output);
        Assert.Contains("| Bo needs PeakTrolls for Reverse", output);
        Assert.DoesNotContain("↓ Reverse 1", output);
    }

    [Fact]
    public void TargetFromAnywhereOff_AsksToLookAndIsReadBackOnTheNextLoad()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Both runs share one folder, so the second run reads the setting that the first one
        // saved.
        Assert.Contains("| Look at someone first", Run("set General TargetFromAnywhere false; look sky; UpArrow", folder));
        Assert.Contains("| Look at someone first", Run("look sky; UpArrow", folder));
    }
}
