/*
 * Tests the pure rules apart from the game: splitting a need over sources, waiting out bursts of
 * configuration writes, staged startup with cleanup reporting, choosing a profile from the base
 * mod's assembly name, and raising the cheated flag of an ore call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;

namespace PelteNo.Tests;

/// <summary>The rules that the jobs rest on, apart from the game.</summary>
public class RuleTests
{
    [Fact]
    public void AllocationFillsTheSourcesInOrderAndRefusesWhatItCannotCover()
    {
        // With 5 needed from sources holding 3, 4 and 9, the first gives all 3 and the second
        // gives 2. A negative count counts as 0, so [-2, 7] gives 0 and 5. A total of 3 + 1 = 4 is
        // too little, and a need of 0 also gives null.
        Assert.Equal(new[] { 3, 2, 0 }, IngredientAllocation.Allocate(5, new[] { 3, 4, 9 }));
        Assert.Equal(new[] { 0, 5 }, IngredientAllocation.Allocate(5, new[] { -2, 7 }));
        Assert.Null(IngredientAllocation.Allocate(5, new[] { 3, 1 }));
        Assert.Null(IngredientAllocation.Allocate(0, new[] { 3 }));
    }

    [Fact]
    public void AReloadWaitsUntilTheRequestsHaveBeenQuietForTheDelay()
    {
        var debouncer = new ConfigReloadDebouncer(500);
        // A request at 1000 with a 500 delay falls due at 1500, so 1499 is too early.
        debouncer.Request(1000);
        Assert.False(debouncer.TryTake(1499));
        // The later request at 1200 moves the due time to 1700. Once taken, nothing is pending, so
        // 5000 gives false.
        debouncer.Request(1200);
        Assert.False(debouncer.TryTake(1600));
        Assert.True(debouncer.TryTake(1700));
        Assert.False(debouncer.TryTake(5000));
    }

    [Fact]
    public void OnlyANewRevisionRestartsTheQuietInterval()
    {
        var debouncer = new ConfigReloadDebouncer(500);
        debouncer.Request(1000);
        // The first revision seen counts as new and restarts the wait from 1300, so it falls due
        // at 1800.
        debouncer.ObserveRevision(7, 1300);
        Assert.False(debouncer.TryTake(1799));
        Assert.True(debouncer.TryTake(1800));

        debouncer.Request(2000);
        // Revision 7 was already seen, so the wait still runs from the request at 2000 and ends at
        // 2500.
        debouncer.ObserveRevision(7, 2300);
        Assert.True(debouncer.TryTake(2500));
    }

    [Fact]
    public void AStartupFailureNamesItsStageAndAThrowingCleanupCountsAsUnverified()
    {
        var errors = new List<string>();
        var startup = new StartupSequence(errors.Add);

        // The second step names its stage through Step. The cleanup throws instead of returning,
        // and that is reported as a second error and then as an unverified cleanup.
        Assert.False(startup.Run(() => { }, () => startup.Step("installing", () => throw new InvalidOperationException("boom")),
            () => throw new Exception("cleanup broke")));

        Assert.False(startup.Ready);
        Assert.Contains("during installing", errors[0]);
        Assert.Contains("boom", errors[0]);
        Assert.Contains("cleanup broke", errors[1]);
        Assert.Contains("Cleanup could not be verified", errors[2]);
    }

    [Fact]
    public void OnlyAnUnverifiedCleanupIsReportedAsSuch()
    {
        var errors = new List<string>();
        var startup = new StartupSequence(errors.Add);

        // A failing health check gives exactly one error, named after that stage, because a
        // cleanup that returns true adds nothing.
        startup.Run(() => throw new InvalidOperationException("unhealthy"), () => { }, () => true);
        Assert.Single(errors);
        Assert.Contains("during dependency health check", errors[0]);

        // After a later failure, a cleanup that returns false is reported third, following the
        // failure itself.
        startup.Run(() => { }, () => throw new InvalidOperationException("late"), () => false);
        Assert.Contains("Cleanup could not be verified", errors[2]);
    }

    [Fact]
    public void AnOptionalCheckRestoresTheStageAndLeavesReadyAlone()
    {
        var startup = new StartupSequence(_ => { });
        startup.Run(() => { }, () => { }, () => true);
        var warning = "";

        // A failing optional check is given only as a warning through its own callback. The stage
        // goes back to ready and Ready is left true.
        Assert.False(startup.TryOptionalCheck("checking the camera", () => throw new Exception("no camera"), text => warning = text));
        Assert.Contains("during checking the camera", warning);
        Assert.Equal("ready", startup.Stage);
        Assert.True(startup.Ready);
        Assert.True(startup.TryOptionalCheck("checking again", () => { }, text => warning = text));
        Assert.Equal("ready", startup.Stage);
    }

    [Fact]
    public void OnlyTheTwoSupportedBaseModBuildsHaveAProfile()
    {
        // Only the assembly name and version choose the profile. 1.8.19 is official and needs no
        // fermenter replacement, 1.8.18 needs one, and both 1.8.20 and a differently named
        // assembly are refused with NotSupportedException.
        Assert.Equal(BaseModProfile.Official1819, BaseModCompatibility.Resolve(new AssemblyName("WelteraCraftyBoxes, Version=1.8.19.0")));
        Assert.False(BaseModCompatibility.RequiresFermenterReplacement(new AssemblyName("WelteraCraftyBoxes, Version=1.8.19.0")));
        Assert.True(BaseModCompatibility.RequiresFermenterReplacement(new AssemblyName("WelteraCraftyBoxes, Version=1.8.18.0")));
        Assert.Throws<NotSupportedException>(() => BaseModCompatibility.Resolve(new AssemblyName("WelteraCraftyBoxes, Version=1.8.20.0")));
        Assert.Throws<NotSupportedException>(() => BaseModCompatibility.Resolve(new AssemblyName("WelteraCraftyBoxes.Fork, Version=1.8.19.0")));
    }

    [Fact]
    public void ACheatedRemovalOnlyUpgradesAnOreRpcToCheated()
    {
        var parameters = new object[] { "CopperOre", false };
        // A cheated removal gives a new array with the flag set to true and leaves the caller's
        // array unchanged. The same array comes back when the removal was not cheated, when the
        // flag is already true, or when there is no flag.
        Assert.Equal(new object[] { "CopperOre", true }, MachineTransferMetadata.WithRemovedMetadata(parameters, true));
        Assert.Equal(false, parameters[1]);
        Assert.Same(parameters, MachineTransferMetadata.WithRemovedMetadata(parameters, false));
        var cheated = new object[] { "CopperOre", true };
        Assert.Same(cheated, MachineTransferMetadata.WithRemovedMetadata(cheated, true));
        var other = new object[] { "CopperOre" };
        Assert.Same(other, MachineTransferMetadata.WithRemovedMetadata(other, true));
    }
}
