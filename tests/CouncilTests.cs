/*
 * Drives the council model through its public commands and checks exact gold, levels, placement,
 * wave rewards, contracts and snapshots against numbers and messages. Every test starts from
 * NewCouncil, which resets the engine and takes the council from a newly added game root, so no
 * test sees another's state. Refusal checks compare State before and after the command, so a
 * refused command must leave every field unchanged except the message. ReadyAll moves a council
 * into combat. DebugFreshSetup rebuilds the commanders at a chosen wave, gold and level whenever a
 * test needs that starting point.
 */
using System;
using System.Text.Json;
using Pritanor;
using UnityEngine;
using Xunit;

public class CouncilTests {
    /// <summary>
    /// IncludeFields makes System.Text.Json write public fields, which it otherwise skips. Without
    /// it, field data on the snapshot types would drop out of every State comparison.
    /// </summary>
    static readonly JsonSerializerOptions Fields = new JsonSerializerOptions { IncludeFields = true };

    // The council as the program creates it: the engine adds the game root, whose Awake builds it.
    static CouncilModel NewCouncil() {
        // The engine is reset before the game root is added, so the council is built from scratch
        // and not taken from an earlier test's scene.
        StandInEngine.Reset();
        return new GameObject("Valeguard").AddComponent<ValeguardGame>().Council;
    }
    static void ReadyAll(CouncilModel council) {
        // ToggleReady must succeed for every active commander. No single ready moves the council
        // on; the phase is asserted only after all of them have readied.
        foreach (CommanderState p in council.Players) if (p.IsActive) Assert.True(council.ToggleReady(p.Id));
        Assert.Equal(Phase.Combat, council.Phase);
    }
    // Everything the council holds except the last message, which every refusal rewrites.
    static string State(CouncilModel council) {
        CouncilSnapshot snapshot = council.ExportSnapshot(); snapshot.LastMessage = null;
        // The whole snapshot becomes one string, so a single Assert.Equal compares every remaining
        // field at once.
        return JsonSerializer.Serialize(snapshot, Fields);
    }

    [Fact]
    public void ShopRecruitsFusesRerollsLocksTrainsAndSells() {
        CouncilModel council = NewCouncil(); CommanderState p = council.Players[0];
        foreach (int card in p.Shop) Assert.Equal(1, CouncilModel.Definitions[card].Cost); // level 1 draws tier 1 only
        // Gold is checked against the drawn card's own cost, so the test holds whichever tier-1
        // card lands in slot 0.
        UnitKind kind = (UnitKind)p.Shop[0]; int cost = CouncilModel.Definitions[(int)kind].Cost;
        // Two granted 1★ copies plus the one about to be recruited make three. PurchaseFusionStar
        // reports the 2★ result before the purchase is made.
        Assert.True(council.DebugGrantUnit(0, kind, 1)); Assert.True(council.DebugGrantUnit(0, kind, 1));
        Assert.Equal(2, council.PurchaseFusionStar(0, kind));

        // Buying card 0 takes cost from the 20 starting gold and empties slot 0 to -1. It also
        // merges the three copies into one 2★ squad that keeps id 1, the id of the first granted
        // copy.
        Assert.True(council.Buy(0, 0));
        Assert.EndsWith("recruited and fused!", council.LastMessage);
        SquadState fused = Assert.Single(p.Squads);
        Assert.Equal(2, fused.Star); Assert.Equal(1, fused.Id);
        Assert.Equal(20 - cost, p.Gold); Assert.Equal(-1, p.Shop[0]);
        // The emptied slot cannot be bought a second time.
        Assert.False(council.Buy(0, 0)); Assert.Equal("That shop card has already been recruited.", council.LastMessage);

        // A reroll costs 2 gold, so 20 - cost becomes 18 - cost. It refills every slot, including
        // the emptied one.
        Assert.True(council.Reroll(0));
        Assert.Equal(18 - cost, p.Gold); Assert.DoesNotContain(-1, p.Shop);
        Assert.True(council.ToggleLock(0)); Assert.True(p.ShopLocked);
        // Training costs 4 gold for 4 XP, which is exactly what level 1 needs. Level 2 is reached
        // with 0 XP left and a cap of 8, and gold falls from 18 - cost to 14 - cost.
        Assert.True(council.BuyXp(0));
        Assert.Equal(2, p.Level); Assert.Equal(0, p.Xp); Assert.Equal(8, p.DeploymentCap); Assert.Equal(14 - cost, p.Gold);
        Assert.Equal("Commander level 2: deployment capacity increased!", council.LastMessage);

        // Selling the 2★ squad refunds three times the unit cost, the price of its three copies:
        // 14 - cost + 3 × cost = 14 + 2 × cost.
        Assert.True(council.Sell(0, fused.Id));
        Assert.Equal(14 + 2 * cost, p.Gold); Assert.Empty(p.Squads);
    }

    [Fact]
    public void TrainingClimbsEveryLevelThenBuysReinforcementsUntilFull() {
        CouncilModel council = NewCouncil();
        Assert.True(council.DebugFreshSetup(1, 9999, 1)); CommanderState p = council.Players[0]; // a reset makes new commanders
        // BuyXp is called until it refuses, and the number of successful calls is counted.
        int purchases = 0; while (council.BuyXp(0)) purchases++;
        // Levels 1-9 take 204 XP and twelve reinforcements 192 more, at 4 XP a purchase.
        Assert.Equal(99, purchases);
        // Past MaxLevel, each purchase buys a reinforcement. Twelve of them bring the cap to 32,
        // and the next purchase is refused with the fully reinforced message.
        Assert.Equal(CouncilModel.MaxLevel, p.Level); Assert.Equal(12, p.Reinforcements); Assert.Equal(32, p.DeploymentCap);
        // XpToNextLevel is 0 once nothing is left to train. Gold fell by exactly 99 × 4 = 396.
        Assert.Equal(0, p.Xp); Assert.Equal(0, p.XpToNextLevel); Assert.Equal(9999 - 99 * 4, p.Gold);
        Assert.Equal("Army capacity is fully reinforced (32 squads).", council.LastMessage);
    }

    [Fact]
    public void ShopRefusalsSpendNothing() {
        CouncilModel council = NewCouncil();
        // With zero gold at level 1, every paid action is refused.
        Assert.True(council.DebugFreshSetup(1, 0, 1));
        string before = State(council);
        Assert.False(council.Buy(0, 0)); Assert.StartsWith("Not enough gold to recruit", council.LastMessage);
        Assert.False(council.Reroll(0)); Assert.Equal("A reroll costs 2 gold.", council.LastMessage);
        Assert.False(council.BuyXp(0)); Assert.Equal("Training costs 4 gold for 4 XP.", council.LastMessage);
        // Index 5 is past the five cards 0-4. The index message appears even though gold is also
        // short, so the index is checked first.
        Assert.False(council.Buy(0, 5)); Assert.Equal("Choose a valid shop card.", council.LastMessage);
        // Four refusals in a row leave every field except the message as it was.
        Assert.Equal(before, State(council));

        // Eight 3★ squads never fuse, so a recruit that does not complete a set has no room.
        Assert.True(council.DebugFreshSetup(1, 99, 1)); CommanderState p = council.Players[0];
        for (int i = 0; i < CouncilModel.BenchCapacity; i++) Assert.True(council.DebugGrantUnit(0, UnitKind.BombardCannon, 3));
        // The recruit is refused and gold stays at 99.
        Assert.False(council.Buy(0, 0)); Assert.StartsWith("Bench full.", council.LastMessage);
        Assert.Equal(99, p.Gold);

        // A loaded card above the commander's level is refused at purchase.
        CouncilSnapshot snapshot = council.ExportSnapshot(); snapshot.Players[0].Squads = new SquadState[0];
        snapshot.Players[0].Shop[1] = (int)UnitKind.TempestArchon;
        // ApplySnapshot accepts a shop card above the commander's level; that rule is enforced by
        // Buy.
        Assert.True(council.ApplySnapshot(snapshot));
        Assert.False(council.Buy(0, 1)); Assert.Equal("Reach commander level 7 to recruit this squad.", council.LastMessage);
    }

    [Fact]
    public void PlacementKeepsFlagPostsCapBenchAndOrders() {
        CouncilModel council = NewCouncil(); CommanderState p = council.Players[0];
        // At the start only commanders 0 and 1 have homes. Commander 2 gets one when
        // SetPlayerActive seats it below.
        Assert.True(p.HasHome); Assert.False(council.Players[2].HasHome);
        // A point one unit beyond OpeningRadius east of home lies outside the opening border.
        Assert.False(council.PlaceFlag(0, p.HomeX + CommanderInfluence.OpeningRadius + 1f, p.HomeZ));
        Assert.Equal("Place your war flag inside this round's opening border.", council.LastMessage);
        Assert.True(council.PlaceFlag(0, p.HomeX + 10f, p.HomeZ - 5f));
        // Placing the flag where it already stands is refused.
        Assert.False(council.PlaceFlag(0, p.HomeX + 10f, p.HomeZ - 5f)); Assert.Equal("Your war flag already stands here.", council.LastMessage);

        for (int i = 0; i < 7; i++) Assert.True(council.DebugGrantUnit(0, UnitKind.Ranger, 1)); // ids 1-7
        Assert.True(council.DebugGrantUnit(1, UnitKind.Sapper, 1)); // id 8
        // Squad 1 takes post 5. Repeating that order is refused, and so is commander 1's squad 8
        // on the same post, so each post holds one squad across all commanders.
        Assert.True(council.Deploy(0, 1, 5));
        Assert.False(council.Deploy(0, 1, 5)); Assert.Equal("This squad already holds that post.", council.LastMessage);
        Assert.False(council.Deploy(1, 8, 5)); Assert.Equal("That post is already occupied.", council.LastMessage);
        // MapSlotCount is one past the highest valid post id.
        Assert.False(council.Deploy(0, 2, CouncilModel.MapSlotCount)); Assert.Equal("Choose a marked deployment post.", council.LastMessage);
        // x = 999 is outside the valley.
        Assert.False(council.DeployAt(0, 2, 999f, 0f, 0f)); Assert.Equal("Choose a position inside the valley.", council.LastMessage);
        // A free placement six units east of the rally point is accepted.
        Assert.True(council.DeployAt(0, 2, p.RallyX + 6f, 1f, p.RallyZ));
        SquadState free = council.FindSquad(0, 2);
        Assert.Equal(0, free.Slot); Assert.True(free.FreePlaced); // the lowest post id no commander uses
        // Squads 3-6 take posts 10-13, bringing the field to six squads.
        for (int id = 3; id <= 6; id++) Assert.True(council.Deploy(0, id, 7 + id));
        Assert.Equal(6, p.DeployedCount);
        // The refusal comes at six deployed squads at level 1.
        Assert.False(council.Deploy(0, 7, 40)); Assert.StartsWith("Deployment cap reached.", council.LastMessage);
        // While any squad is deployed, the flag cannot move.
        Assert.False(council.PlaceFlag(0, p.HomeX, p.HomeZ)); Assert.Equal("Recall your entire field army before moving the war flag.", council.LastMessage);

        // Squad 7 has never been deployed, so it cannot move to staging.
        Assert.False(council.BenchSquad(0, 7)); Assert.Equal("New recruits stay on the shop bench until first deployed.", council.LastMessage);
        // Squad 3 leaves its post for staging, and the staging count becomes 1.
        Assert.True(council.BenchSquad(0, 3)); Assert.Equal(1, p.StagingCount);
        Assert.False(council.BenchSquad(0, 3)); Assert.Equal("This squad is already in army staging.", council.LastMessage);
        // Squad 3 moves from staging to the reserve bench, where squad 7 already waits, so the
        // bench count is 2.
        Assert.True(council.ReserveSquad(0, 3)); Assert.Equal(2, p.BenchCount);
        // Swapping reserve squad 7 with field squad 2 gives squad 7 the whole placement: post 0,
        // the free-placed flag and the coordinates. Squad 2 returns to the bench with post -1.
        Assert.True(council.SwapReserve(0, 7, 2));
        SquadState reserve = council.FindSquad(0, 7);
        Assert.Equal(0, reserve.Slot); Assert.True(reserve.FreePlaced); Assert.Equal(p.RallyX + 6f, reserve.X);
        Assert.Equal(-1, free.Slot); Assert.False(free.FreePlaced);

        Assert.True(council.SetTargetPriority(0, 7, TargetPriority.AirFirst)); Assert.EndsWith("target priority: Air First.", council.LastMessage);
        // Setting the priority a squad already has is refused.
        Assert.False(council.SetTargetPriority(0, 7, TargetPriority.AirFirst));
        // The value 3 is none of the three named priorities.
        Assert.False(council.SetTargetPriority(0, 7, (TargetPriority)3)); Assert.Equal("Choose Auto, Air First, or Strongest targeting.", council.LastMessage);

        // The territory: the command area at the flag, and a circle around the free-placed squad.
        var circles = CommanderInfluence.GetCircles(council, 0);
        // Squads 4-6 stand on marked posts and add no circle. Only the flag's seed circle and the
        // free-placed squad 7 count.
        Assert.Equal(2, circles.Count);
        Assert.True(circles[0].IsSeed); Assert.Equal(p.RallyX, circles[0].X);
        Assert.Equal(7, circles[1].SquadId); Assert.Equal(reserve.X, circles[1].X);

        // Readying commander 0 and then seating commander 2 clears that ready flag, so every
        // commander has to ready again after the party changes. The new name is trimmed and the
        // seat gets a home.
        Assert.True(council.ToggleReady(0));
        Assert.True(council.SetPlayerActive(2, true, "  Jade  "));
        Assert.Equal("Jade", council.Players[2].Name); Assert.True(council.Players[2].HasHome);
        Assert.False(p.Ready);
    }

    [Fact]
    public void WonWavePaysIncomeInterestFlawlessBountyAndOutposts() {
        CouncilModel council = NewCouncil(); CommanderState a = council.Players[0], b = council.Players[1];
        Assert.True(council.DebugGrantUnit(0, UnitKind.Ranger, 1));
        // A commander who owns a squad cannot ready without a flag.
        Assert.False(council.ToggleReady(0)); Assert.Equal("Plant your war flag before readying this army.", council.LastMessage);
        Assert.True(council.PlaceFlag(0, a.HomeX, a.HomeZ));
        // With one of two commanders ready, the council stays in planning.
        Assert.True(council.ToggleReady(0)); Assert.Equal(Phase.Council, council.Phase);
        Assert.True(council.ToggleReady(1));
        Assert.Equal(Phase.Combat, council.Phase); Assert.Equal("The warhorn sounds. Defend the gate!", council.LastMessage);

        Assert.True(council.CaptureWaveEconomy()); // already captured for this wave
        for (int i = 0; i < 4; i++) Assert.True(council.RecordBounty(15 * CouncilModel.GoldUnitsPerCoin));
        // A bounty of 13 units is refused.
        Assert.False(council.RecordBounty(13));
        Assert.True(council.SetForwardOutpostRewards(1, 3, 2));
        // The wave is won with 0 leaks, which is what earns the flawless bonus.
        Assert.True(council.CompleteWave(true, 0));

        Assert.Equal(2, council.Wave); Assert.Equal(Phase.Council, council.Phase); Assert.Equal(1, council.WonWaves);
        Assert.Contains("with a flawless bonus", council.LastMessage);
        foreach (CommanderState p in new[] { a, b }) {
            // 8 base + 3 outpost + 2 interest on 20 + 1 flawless + 5 bounty (3600 units against a 720 cap pay 600).
            Assert.Equal(8, p.LastWaveBaseIncome); Assert.Equal(2, p.LastWaveInterest); Assert.Equal(1, p.LastWaveFlawless);
            Assert.Equal(600, p.LastWaveBountyUnits); Assert.Equal(0, p.GoldRemainderUnits);
            // 8 + 3 + 2 + 1 + 5 = 19 income, and 20 starting gold plus 19 gives 39. The 4 wave XP
            // finishes level 1.
            Assert.Equal(19, p.LastWaveIncome); Assert.Equal(39, p.Gold);
            Assert.Equal(4, p.LastWaveXp); Assert.Equal(2, p.Level);
        }

        ReadyAll(council);
        // Two leaks in the second wave cancel the flawless bonus and reset the streak. An income
        // of 11 takes gold from 39 to 50.
        Assert.True(council.CompleteWave(true, 2));
        Assert.Equal(0, a.FlawlessStreak); Assert.Equal(0, a.LastWaveFlawless);
        Assert.Equal(11, a.LastWaveIncome); Assert.Equal(50, a.Gold);
    }

    [Fact]
    public void WavesEndInDefeatOrVictory() {
        CouncilModel council = NewCouncil();
        // The fortress starts at 100 health.
        Assert.True(council.DebugFreshSetup(5, 0, 1)); ReadyAll(council);
        Assert.True(council.DamageFortress(30f)); Assert.Equal(70f, council.FortressHealth);
        // 80 more damage exceeds the remaining 70 health. The wave is lost and the phase becomes
        // Defeat.
        Assert.True(council.DamageFortress(80f));
        Assert.Equal(Phase.Defeat, council.Phase); Assert.Equal(1, council.LostWaves);
        Assert.True(council.ContractResolved); Assert.False(council.ContractSucceeded); // the boss counts as failed
        Assert.Empty(council.Players[0].PendingContractRewards);

        Assert.True(council.DebugFreshSetup(3, 0, 1)); ReadyAll(council);
        // A lost wave 3 also ends in Defeat, and gold stays at 0.
        Assert.True(council.CompleteWave(false)); Assert.Equal(Phase.Defeat, council.Phase); Assert.Equal(0, council.Players[0].Gold);

        Assert.True(council.DebugFreshSetup(CouncilModel.MaxWaves, 0, 1)); ReadyAll(council);
        // Winning MaxWaves, the last wave, gives Victory instead of another council.
        Assert.True(council.CompleteWave(true)); Assert.Equal(Phase.Victory, council.Phase);
    }

    [Fact]
    public void MilestoneBossRewardIsQueuedAndClaimed() {
        CouncilModel council = NewCouncil();
        Assert.True(council.DebugFreshSetup(5, 0, 1)); ReadyAll(council); CommanderState a = council.Players[0];
        // Wave 5 carries a committed contract whose boss can be prepared.
        Assert.True(council.IsContractCommitted(5)); Assert.True(council.PrepareMilestoneBoss(5));
        Assert.True(council.ResolveContract(true));
        Assert.False(council.ResolveContract(true)); Assert.Equal("This bounty contract cannot resolve again.", council.LastMessage);
        // Each active commander gets exactly one queued reward, and inactive commanders get none.
        foreach (CommanderState p in council.Players) Assert.Equal(p.IsActive ? 1 : 0, p.PendingContractRewards.Count);
        int reward = a.PendingContractRewards[0];
        Assert.Equal(3, CouncilModel.Definitions[reward].Cost);
        // Of the 6 XP, 4 finishes level 1, leaving 2 XP at level 2.
        Assert.Equal(2, a.Level); Assert.Equal(2, a.Xp); // 6 bonus XP

        Assert.False(council.ClaimContractReward(0)); // only during the council
        // Winning the wave returns the council to planning, where a reward can be claimed.
        Assert.True(council.CompleteWave(true));
        Assert.True(council.ClaimContractReward(0));
        SquadState recruit = Assert.Single(a.Squads);
        // The claimed recruit arrives on the bench with post -1.
        Assert.Equal((UnitKind)reward, recruit.Kind); Assert.Equal(-1, recruit.Slot);
        Assert.Empty(a.PendingContractRewards);
        Assert.False(council.ClaimContractReward(0)); Assert.Equal("No bounty recruit is waiting.", council.LastMessage);
    }

    [Fact]
    public void SnapshotRoundTripsTheWholeCouncil() {
        CouncilModel source = NewCouncil(); CommanderState a = source.Players[0];
        // Commander 3 is seated so that the snapshot covers more than the default party.
        Assert.True(source.SetPlayerActive(3, true, "Violet Guard"));
        Assert.True(source.DebugGrantUnit(0, UnitKind.Ranger, 2)); Assert.True(source.DebugGrantUnit(1, UnitKind.Sapper, 1));
        Assert.True(source.PlaceFlag(0, a.HomeX + 3f, a.HomeZ + 4f)); Assert.True(source.PlaceFlag(1, source.Players[1].HomeX, source.Players[1].HomeZ));
        Assert.True(source.DeployAt(0, 1, a.HomeX, 2f, a.HomeZ)); Assert.True(source.Deploy(1, 2, 9));
        Assert.True(source.Buy(0, 3)); Assert.True(source.ToggleLock(1));
        // Readying, then recording a bounty, puts the council in combat with bounty state to carry
        // over.
        ReadyAll(source); Assert.True(source.RecordBounty(240));

        // The expected state and message are read before the wave completes.
        CouncilSnapshot snapshot = source.ExportSnapshot(); string exported = State(source), message = source.LastMessage;
        Assert.True(source.CompleteWave(true)); // later changes do not reach the snapshot
        // The target is built with its own constructor arguments, so matching after ApplySnapshot
        // shows that the snapshot alone sets its state.
        CouncilModel target = new CouncilModel(99, 1);
        Assert.True(target.ApplySnapshot(snapshot));
        Assert.Equal(exported, State(target)); Assert.Equal(message, target.LastMessage);
    }

    [Fact]
    public void MalformedSnapshotIsRefusedAndChangesNothing() {
        CouncilModel council = NewCouncil();
        Assert.True(council.DebugGrantUnit(0, UnitKind.Ranger, 1)); Assert.True(council.DebugGrantUnit(1, UnitKind.Sapper, 1));
        // Posts 3 and 4 are occupied, so moving commander 1's squad to post 3 creates a clash.
        Assert.True(council.Deploy(0, 1, 3)); Assert.True(council.Deploy(1, 2, 4));
        string before = State(council);
        var breaks = new Action<CouncilSnapshot>[] {
            s => s.Players = new CommanderSnapshot[3],
            s => s.Phase = (Phase)4,
            s => s.Players[1].Squads[0].Slot = 3,        // two commanders on one post
            s => s.Players[1].Squads[0].Id = 1,          // a duplicate squad id
            s => s.Players[0].Xp = 4,                    // level 1 must level up at 4 XP
            s => s.Players[0].ShopStars[0] = 2,          // a veteran outside slot 4
            s => s.ContractCommitted = true,             // a contract without a milestone
            s => s.Players[0].Squads[0].FreePlaced = true, // a free-placed squad without a war flag
        };
        foreach (Action<CouncilSnapshot> broken in breaks) {
            // Every break starts from a fresh export, so each one is tested by itself.
            CouncilSnapshot snapshot = council.ExportSnapshot(); broken(snapshot);
            Assert.False(council.ApplySnapshot(snapshot));
            // After each refusal the council is unchanged, so validation finishes before anything
            // is applied.
            Assert.Equal(before, State(council));
        }
        Assert.False(council.ApplySnapshot(null));
    }

    [Fact]
    public void TestSessionFreshSetupAndGrantsWithinLimits() {
        CouncilModel council = NewCouncil();
        Assert.True(council.DebugGrantUnit(0, UnitKind.Ranger, 1));
        Assert.True(council.SetPlayerActive(2, true, "Jade"));
        // The arguments give wave 10, 500 gold and level 6 to the active commanders.
        Assert.True(council.DebugFreshSetup(10, 500, 6));
        Assert.Equal(10, council.Wave); Assert.StartsWith("DEBUG SESSION · Fresh setup for wave 10.", council.LastMessage);
        // A fresh setup keeps seated commanders and their names.
        Assert.Equal("Jade", council.Players[2].Name);
        foreach (CommanderState p in council.Players) {
            // Inactive commanders keep StartingGold and level 1.
            Assert.Equal(p.IsActive ? 500 : CouncilModel.StartingGold, p.Gold);
            Assert.Equal(p.IsActive ? 6 : 1, p.Level); Assert.Empty(p.Squads);
        }

        // BenchCapacity different kinds at 3★ fill the bench, since 3★ squads never fuse.
        for (int i = 0; i < CouncilModel.BenchCapacity; i++) Assert.True(council.DebugGrantUnit(0, (UnitKind)i, 3));
        Assert.False(council.DebugGrantUnit(0, UnitKind.Ranger, 1)); Assert.StartsWith("Commander Amber's bench is full.", council.LastMessage);
        // Kind 23 is refused as an unknown squad, with the same message a rank of 4 gets.
        Assert.False(council.DebugGrantUnit(1, (UnitKind)23, 1)); Assert.Equal("Choose an existing squad and a rank from 1 to 3 stars.", council.LastMessage);
        Assert.False(council.DebugGrantUnit(1, UnitKind.Ranger, 4));
        Assert.False(council.DebugGrantUnit(3, UnitKind.Ranger, 1)); // not in the party
        // Wave 0, gold 10000 and level 10 are each refused, while 9999 gold was accepted earlier.
        // The wave stays at 10.
        Assert.False(council.DebugFreshSetup(0, 0, 1)); Assert.False(council.DebugFreshSetup(1, 10000, 1)); Assert.False(council.DebugFreshSetup(1, 0, 10));
        Assert.Equal(10, council.Wave);
    }

    [Fact]
    public void OrdersAreRefusedOutsideThePlanningRules() {
        CouncilModel council = NewCouncil();
        Assert.True(council.DebugGrantUnit(1, UnitKind.Sapper, 1));
        // Commander ids run 0-3, so 4 is unknown.
        Assert.False(council.Buy(4, 0)); Assert.Equal("Unknown commander.", council.LastMessage);
        Assert.False(council.Buy(2, 0)); Assert.Equal("This commander is not part of the active party.", council.LastMessage);
        // Squad 1 belongs to commander 1, who was given it above.
        Assert.False(council.Sell(0, 1)); Assert.Equal("Select one of this commander's squads.", council.LastMessage);
        Assert.False(council.SetPlayerActive(4, true));
        // Combat-only actions are refused during planning.
        Assert.False(council.CompleteWave(true)); Assert.Equal("A wave can only complete during combat.", council.LastMessage);
        Assert.False(council.RecordBounty(12)); Assert.False(council.CaptureWaveEconomy()); Assert.False(council.DamageFortress(5f));
        Assert.False(council.ToggleContractConsent(0));

        // Commander 0 owns no squad and readies without a flag. Commander 1 owns one and has to
        // plant a flag first.
        Assert.True(council.PlaceFlag(1, council.Players[1].HomeX, council.Players[1].HomeZ));
        ReadyAll(council);
        Assert.False(council.Buy(0, 0)); Assert.Equal("Orders can only change during the War Council.", council.LastMessage);
        Assert.False(council.SetPlayerActive(2, true)); Assert.Equal("Party membership changes during the War Council.", council.LastMessage);
        // NaN and negative damage are refused.
        Assert.False(council.DamageFortress(float.NaN)); Assert.False(council.DamageFortress(-1f));
        Assert.False(council.CompleteWave(true, -1)); Assert.Equal("Wave leak count cannot be negative.", council.LastMessage);
        Assert.False(council.ResolveContract(true)); // no milestone on wave 1
        // None of the refusals changed the phase or the fortress health.
        Assert.Equal(Phase.Combat, council.Phase); Assert.Equal(100f, council.FortressHealth);
    }
}
