/*
 * Pins down the rules behind the jobs with xUnit facts: light slot choice, the order of purchase
 * and extraction checks, the extraction ticket's phases, terminal word parsing, drop pose bounds,
 * generated sound lengths and held-item lookups. Most facts call static helpers with literal
 * inputs. The last builds a Game on a free port and drives it with command strings. The assembly
 * attribute makes the facts run one at a time.
 */
using Example;
using TeleporterOverdrive;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>The rules the jobs rest on.</summary>
public class RulesTests
{
    /// <summary>
    /// A held light wins (index 1), with held slot 0 empty the pro light at 2 beats the plain one
    /// at 1, a held index of -1 still finds slot 1, and no light or an empty array gives -1.
    /// </summary>
    [Fact]
    public void FlashlightSlotPrefersTheHeldLightThenProThenStandard()
    {
        LightKind[] inventory = [LightKind.None, LightKind.Flashlight, LightKind.ProFlashlight];
        Assert.Equal(1, Rules.FlashlightSlot(inventory, 1));
        Assert.Equal(2, Rules.FlashlightSlot(inventory, 0));
        Assert.Equal(1, Rules.FlashlightSlot([LightKind.None, LightKind.Flashlight], -1));
        Assert.Equal(-1, Rules.FlashlightSlot([LightKind.None, LightKind.None], 0));
        Assert.Equal(-1, Rules.FlashlightSlot([], 0));
    }

    [Fact]
    public void PurchaseAndExtractionReportTheirFirstFailingCheck()
    {
        // An empty string means success; each later call flips one input so the message of the
        // earliest failing check shows, and 649 credits against 650 is one short.
        Assert.Equal("", Rules.PurchaseError(true, true, true, true, false, 650, 650, 650));
        Assert.StartsWith("Waiting", Rules.PurchaseError(false, false, false, false, true, 1, 650, 0));
        Assert.StartsWith("Install an Inverse", Rules.PurchaseError(true, true, true, false, true, 1, 650, 0));
        Assert.StartsWith("The Inverse Flashlight Relay is already", Rules.PurchaseError(true, true, true, true, true, 1, 650, 0));
        Assert.StartsWith("The host changed the price", Rules.PurchaseError(true, true, true, true, false, 600, 650, 0));
        Assert.Equal("Not enough group credits.", Rules.PurchaseError(true, true, true, true, false, 650, 650, 649));

        // From the host-disabled call on, each call lets one more check pass, so the messages show
        // the order: host setting, landed, charge in flight, recharge, living target, radar
        // target, then credits.
        Assert.Equal("", Rules.ExtractionError(true, true, true, true, true, false, false, true, true, 500, 500, 500));
        Assert.StartsWith("The host disabled", Rules.ExtractionError(true, false, false, false, false, true, true, false, false, 1, 500, 0));
        Assert.StartsWith("Priority extraction is only available while the ship is landed", Rules.ExtractionError(true, true, true, true, false, true, true, false, false, 1, 500, 0));
        Assert.StartsWith("A priority extraction is already charging", Rules.ExtractionError(true, true, true, true, true, true, true, false, false, 1, 500, 0));
        Assert.StartsWith("The teleporter is recharging", Rules.ExtractionError(true, true, true, true, true, false, true, false, false, 1, 500, 0));
        Assert.StartsWith("Select a living crew member", Rules.ExtractionError(true, true, true, true, true, false, false, false, false, 1, 500, 0));
        Assert.StartsWith("The radar target changed", Rules.ExtractionError(true, true, true, true, true, false, false, true, false, 1, 500, 0));
        Assert.Equal("Not enough group credits.", Rules.ExtractionError(true, true, true, true, true, false, false, true, true, 500, 500, 499));
    }

    [Fact]
    public void TicketPreparesOnceAfterTheChargeAndCompletesOnlyForItsTarget()
    {
        // The charge ends at 100 + 6 = 106, so Prepare fails at 105.9 and succeeds once at 106;
        // Complete only accepts the values 3 and 1 given here.
        var ticket = new ExtractionTicket(3, 0, 1, 500, 100, 6, 45);
        Assert.False(ticket.Prepare(105.9));
        Assert.False(ticket.Complete(3, 1, 105.9));
        Assert.True(ticket.Prepare(106));
        Assert.False(ticket.Prepare(107));
        Assert.False(ticket.Complete(3, 0, 107));
        Assert.False(ticket.Complete(2, 1, 107));
        // TimedOut and Complete are judged by the time passed in, so the call at 113 still
        // completes after 114.1 was refused, and a completed ticket refunds nothing.
        Assert.True(ticket.TimedOut(114.1));
        Assert.False(ticket.Complete(3, 1, 114.1));
        Assert.True(ticket.Complete(3, 1, 113));
        Assert.Equal(ExtractionPhase.Completed, ticket.Phase);
        Assert.Equal(0, ticket.Cancel());

        // An unprepared ticket refunds its 500 once, later cancels give 0, and a cancelled ticket
        // can no longer be prepared.
        var refunded = new ExtractionTicket(4, 0, 1, 500, 100, 6, 45);
        Assert.Equal(500, refunded.Cancel());
        Assert.Equal(0, refunded.Cancel());
        Assert.False(refunded.Prepare(200));
    }

    [Fact]
    public void TerminalWordsAreNormalizedBeforeTheyAreParsed()
    {
        // Case is lowered, ends are trimmed and runs of spaces or tabs shrink to one space before
        // ParseAction sees the words.
        Assert.Equal("priority extract", TerminalCommands.Normalize("  Priority \t  EXTRACT "));
        Assert.Equal(1, TerminalCommands.ParseAction("inverse upgrade"));
        Assert.Equal(2, TerminalCommands.ParseAction("extract"));
        Assert.Equal(0, TerminalCommands.ParseAction("store"));
    }

    [Fact]
    public void DropPoseRejectsNonFiniteAndFarPoses()
    {
        var at = new Vector3(0, 0, 0);
        // Every vector near 10 units out passes and 12 fails; moving only the second vector 8 out
        // also fails, and a NaN component fails.
        Assert.True(new DropPose(new(10, 0, 0), new(10, 1, 0), at, new(10, 2, 0), at).ValidNear(at));
        Assert.False(new DropPose(new(12, 0, 0), new(12, 1, 0), at, new(12, 2, 0), at).ValidNear(at));
        Assert.False(new DropPose(at, new(8, 0, 0), at, at, at).ValidNear(at));
        Assert.False(new DropPose(at, at, new(float.NaN, 0, 0), at, at).ValidNear(at));
    }

    [Fact]
    public void ChargeSoundLastsItsClampedDurationAndStartsAndEndsSilent()
    {
        // Six seconds give 144000 samples, 24000 per second; 0.2 is raised to one second (24000)
        // and 40 is cut to fifteen (360000).
        var charge = Soundscape.Charge(6, false);
        Assert.Equal(144000, charge.Length);
        Assert.Equal(0f, charge[0]);
        Assert.Equal(0f, charge[^1]);
        Assert.Contains(charge, sample => sample != 0f);
        Assert.Equal(24000, Soundscape.Charge(0.2, true).Length);
        Assert.Equal(360000, Soundscape.Charge(40, false).Length);
        var arrival = Soundscape.Arrival();
        Assert.Equal(0f, arrival[^1]);
    }

    [Fact]
    public void HeldItemAndKeptFlashlightFollowTheCurrentSlot()
    {
        // Player 0 starts holding a shovel with the pro-flashlight as kept light; holding slot 2
        // makes the plain flashlight the kept one.
        using var game = new Game("host", Jobs.FreePort());
        var player = game.Players[0];
        Assert.Equal("Shovel", InventoryTransit.Held(player).itemProperties.itemName);
        Assert.Equal("Pro-flashlight", InventoryTransit.Flashlight(player).itemProperties.itemName);
        game.Command("/hold 0 2");
        Assert.Equal("Flashlight", InventoryTransit.Flashlight(player).itemProperties.itemName);
        // Slot 50 is the only-slot; the item must agree with the slot the player holds.
        game.Command("/hold 0 50");
        Assert.Equal("Walkie-talkie", InventoryTransit.Held(player).itemProperties.itemName);
        // Pointing the held object at slot 0's item, unpocketed, while slot 50 stays current makes
        // Held return null.
        player.currentlyHeldObjectServer = player.ItemSlots[0];
        player.ItemSlots[0].isPocketed = false;
        Assert.Null(InventoryTransit.Held(player));
        // With slots 1 and 2 cleared no light remains, so Flashlight returns null.
        player.ItemSlots[1] = player.ItemSlots[2] = null;
        Assert.Null(InventoryTransit.Flashlight(player));
    }
}
