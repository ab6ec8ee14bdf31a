/*
 * Holds the whole rules state of a commander session for up to four players and changes it only
 * through checked commands. Each command returns true on success, or false with an explanation
 * left in LastMessage. Planning commands run only in the Council phase and unready the commander
 * who acts; once every active commander is ready, the phase turns to Combat and the wave economy
 * and milestone contract are captured. During combat, callers report bounties, outpost rewards,
 * fortress damage and contract results, and CompleteWave pays the participants and then either
 * advances the wave or ends the session. One seeded Random drives every shop roll, offer and
 * contract reward, and nextId hands out squad ids. ExportSnapshot deep-copies this state, and
 * ApplySnapshot checks a snapshot in full before it overwrites anything.
 */
using System;
using System.Collections.Generic;

namespace Pritanor
{
    /// <summary>
    /// One commander session. Each player owns their war flag, gold, shop, squads
    /// and bench.
    /// </summary>
    public sealed class CouncilModel
    {
        /// <summary>
        /// Money is tracked in units: one coin is GoldUnitsPerCoin (120)
        /// units, so bounties can be split into fractions of a coin without floats.
        /// </summary>
        public const int MaxDebugGold = 9999, MaxWaves=25, BenchCapacity = 8, MapSlotCount=144, StartingLevel = 1, MaxLevel = 9, MaxPlayers = 4,
            MaxRarityTier = 5, StartingGold = 20, RerollCost = 2, XpCost = 4, XpPerPurchase = 4, GoldUnitsPerCoin = 120,
            SurvivedWaveGold = 8, MaxBountyPoolUnits = 120000000, MaxOutpostGold = 42, MaxOutpostXp = 8, MaxQueuedContractRewards = 5;
        /// <summary>
        /// At MaxLevel, AddXp spends XP on reinforcement ranks 0 to 11; rank 12 is the end, and any
        /// further XP is discarded.
        /// </summary>
        public const int MaxReinforcements = 12;

        /// <summary>
        /// The one generator behind shop cards, reinforcement and veteran offers, and contract
        /// rewards. Reset reseeds it, so the same seed and the same call order reproduce the same
        /// drafts.
        /// </summary>
        private Random random;
        /// <summary>
        /// Next squad id to hand out. It starts at 1, and Buy and ClaimContractReward read it for a
        /// trial squad but only increment it when they commit.
        /// </summary>
        private int nextId;

        /// <summary>
        /// Rebuilds the session with the fixed seed while keeping the current party (-1 keeps
        /// membership and names), then places it at the chosen wave, gold and level.
        /// </summary>
        public bool DebugFreshSetup(int wave, int gold, int level) {
            if(wave<1 || wave>MaxWaves || gold<0 || gold>MaxDebugGold || level<StartingLevel || level>MaxLevel) return Fail("Choose wave 1–"+MaxWaves+", gold 0–"+MaxDebugGold+" and commander level "+StartingLevel+"–"+MaxLevel+".");
            Reset(7319, -1); Wave=wave;
            // Reset has already drawn shops at the starting level, so each active commander's shop
            // is drawn again here so that the odds match the newly set level.
            foreach(CommanderState p in Players) if(p.IsActive){ p.Gold=gold; p.Level=level; RefreshShop(p); }
            LastMessage="DEBUG SESSION · Fresh setup for wave "+wave+". Plant your war flags and recruit a new army."; return true;
        }
        public bool DebugGrantUnit(int owner, UnitKind kind, int star) {
            if(!CanPlan(owner)) return false; int id=(int)kind;
            // The cast value must index Definitions, and the entry there must carry the same Kind,
            // so the enum and the table stay aligned.
            if(id<0 || id>=Definitions.Length || Definitions[id].Kind!=kind || star<1 || star>3) return Fail("Choose an existing squad and a rank from 1 to 3 stars.");
            CommanderState p=Players[owner]; if(p.BenchCount>=BenchCapacity) return Fail(p.Name+"'s bench is full. Deploy, stage or sell a squad before granting another.");
            if(p.Squads.Count>=p.DeploymentCap+BenchCapacity) return Fail(p.Name+" has reached the owned squad limit. Sell a squad or increase deployment capacity.");
            // Stops nextId++ from overflowing; ApplySnapshot likewise rejects squad ids at
            // int.MaxValue-1 or above.
            if(nextId>=int.MaxValue-1) return Fail("This test session has exhausted squad identities. Prepare a fresh setup.");
            // The new squad goes to the shop bench (slot -1) with Auto targeting. No Fuse pass
            // runs here, so three matching copies can sit side by side until a later Buy or claim
            // fuses them.
            p.Squads.Add(new SquadState(nextId++, owner, kind, star, -1, TargetPriority.Auto));
            return Changed(p,"DEBUG SESSION · Granted "+star+"★ "+Definitions[id].Name+" to "+p.Name+"'s bench.");
        }

        /// <summary>
        /// Always has MaxPlayers entries; an inactive commander keeps its slot with IsActive false.
        /// </summary>
        public CommanderState[] Players { get; private set; }
        public Phase Phase { get; private set; }
        public int Wave { get; private set; }
        public float FortressHealth { get; private set; }
        public int WonWaves { get; private set; }
        public int LostWaves { get; private set; }
        public string LastMessage { get; private set; }
        /// <summary>
        /// True between the start of a Combat wave and its payout or defeat. The bounty pool,
        /// outpost rewards, opening banks and participants below are only meaningful while it is
        /// set.
        /// </summary>
        public bool WaveEconomyCaptured { get; private set; }
        public int WaveEconomyWave { get; private set; }
        public int WaveBountyUnits { get; private set; }
        public int WaveOutpostCount { get; private set; }
        public int WaveOutpostGold { get; private set; }
        public int WaveOutpostXp { get; private set; }
        /// <summary>
        /// The milestone wave whose boss contract was captured at combat start, or 0 when the
        /// current wave has none.
        /// </summary>
        public int ContractWave { get; private set; }
        public bool ContractCommitted { get; private set; }
        public bool ContractResolved { get; private set; }
        public bool ContractSucceeded { get; private set; }

        /// <summary>
        /// Which commanders share a successful contract's rewards; CaptureContract fills it from
        /// the active commanders at combat start.
        /// </summary>
        private bool[] contractParticipants=new bool[MaxPlayers];
        /// <summary>
        /// Each participant's gold when combat began; CompleteWave computes interest from this, not
        /// from the bank at payout time.
        /// </summary>
        private int[] waveStartGold=new int[MaxPlayers];
        /// <summary>
        /// Commanders who were active when the wave was captured. Only they share bounties and
        /// receive wave pay, even if membership changes later.
        /// </summary>
        private bool[] waveParticipants=new bool[MaxPlayers];
        /// <summary>
        /// Zero outside a captured wave, because ClearWaveEconomy empties the participant flags.
        /// </summary>
        public int WaveParticipantCount { get { int c=0; foreach(bool p in waveParticipants) if(p) c++; return c; } }
        public bool WasWaveParticipant(int owner){return owner>=0 && owner<MaxPlayers && waveParticipants[owner];}
        public int ActivePlayerCount { get {int count=0; foreach(CommanderState player in Players) if(player.IsActive) count++; return count;} }

        /// <summary>
        /// The constructor runs with no previous Players, so it needs an explicit count; the
        /// default gives a party of two.
        /// </summary>
        public CouncilModel(int seed = 7319, int playerCount = 2) { Reset(seed, playerCount); }

        /// <summary>
        /// Rebuilds every commander, the generator, the wave counters, the fortress and the
        /// contract state. Passing -1 keeps the current party.
        /// </summary>
        public void Reset(int seed = 7319, int playerCount = -1)
        {
            // Allowed values are -1 (keep the party) and 1 to MaxPlayers; 0, anything below -1, or
            // anything above four throws.
            if(playerCount<-1 || playerCount==0 || playerCount>MaxPlayers) throw new ArgumentOutOfRangeException(nameof(playerCount),"A new party must contain one to four commanders.");
            // With -1 and no earlier party, as when the constructor passes -1, the count falls
            // back to two commanders.
            CommanderState[] old=Players; if(playerCount==-1 && old==null) playerCount=2;
            random = new Random(seed); nextId = 1; Players= new CommanderState[MaxPlayers];
            string[] names={"Commander Amber","Commander Azure","Commander Jade","Commander Violet"};
            // With an explicit count, the first playerCount slots become active under default
            // names; with -1, each slot copies the old IsActive flag and name.
            for(int i=0;i<MaxPlayers;i++){ bool active=playerCount>=1 ? i<playerCount : old[i].IsActive; string name=playerCount>=1 ? names[i] : old[i].Name; Players[i]=new CommanderState(i,name,active); }
            Phase=Phase.Council; Wave = 1; FortressHealth = 100f; WonWaves = LostWaves = 0; CommanderInfluence.ResetHomes(this); ClearWaveEconomy();
            ContractWave=0; ContractResolved=ContractSucceeded=false; ContractCommitted=false; contractParticipants=new bool[MaxPlayers];
            // Shops are drawn in player index order for all four slots, including inactive ones,
            // so a seed fixes every opening draft.
            foreach(CommanderState player in Players) RefreshShop(player);
            LastMessage="War Council: plant your war flag, draft and deploy squads, then ready every active commander.";
        }

        /// <summary>
        /// Changes membership or name only during the War Council.
        /// </summary>
        public bool SetPlayerActive(int player, bool active, string name=null) {
            if(player<0 || player>=MaxPlayers) return Fail("Unknown commander."); if(Phase!=Phase.Council) return Fail("Party membership changes during the War Council.");
            // The name is trimmed. A blank name becomes "Commander N", where N is the index plus
            // one, and a long name is cut to 32 characters.
            CommanderState p=Players[player]; string newName= name == null ? p.Name : name.Trim(); if(string.IsNullOrEmpty(newName)) newName="Commander "+(player+1); if(newName.Length>32) newName=newName.Substring(0,32);
            // A call that changes nothing returns true early, so existing ready votes survive.
            if(p.IsActive==active && p.Name==newName) return true; p.IsActive=active; p.Name=newName; if(active) CommanderInfluence.InitializeJoiningHome(this,player);
            // Any real membership change clears every commander's ready vote and contract consent,
            // so the phase cannot advance on votes cast for the old party.
            foreach(CommanderState q in Players){q.Ready=false;q.ContractConsent=false;} LastMessage=p.Name+(active ? " joined the council. Confirm your ready votes." : " left the council. Confirm your ready votes."); return true;
        }

        /// <summary>
        /// XP needed to leave each level. Going from 1 to 9 takes 4+8+12+14+20+34+48+64 = 204 XP in
        /// total. MaxLevel and invalid levels give 0, and AddXp never consults level 9.
        /// </summary>
        public static int XpRequirement(int level) { switch (level) { case 1: return 4; case 2: return 8; case 3: return 12; case 4: return 14; case 5: return 20; case 6: return 34; case 7: return 48; case 8: return 64; default: return 0; } }
        /// <summary>
        /// Deployment cap by level, rising from 6 at level 1 to 20 at level 9; any other level
        /// gives 0.
        /// </summary>
        public static int GetDeploymentCap(int level) { switch (level) { case 1: return 6; case 2: return 8; case 3: return 10; case 4: return 12; case 5: return 14; case 6: return 16; case 7: return 18; case 8: return 19; case 9: return 20; default: return 0; } }
        /// <summary>
        /// Cost of each reinforcement rank. rank/4*4 steps the price every four ranks: ranks 0–3
        /// cost 12, 4–7 cost 16 and 8–11 cost 20, so all twelve together cost 192 XP. Ranks out of
        /// range give 0.
        /// </summary>
        public static int ReinforcementXp(int rank) {return rank>=0&&rank<MaxReinforcements?12+rank/4*4:0;}
        public static int[] GetShopOdds(int level) {
            // The clone keeps callers from editing the shared odds table. An out-of-range level
            // gets an all-zero row of MaxRarityTier entries.
            if (level >= StartingLevel && level <= MaxLevel) return (int[])ShopOdds[level - StartingLevel].Clone() ;
            return new int[MaxRarityTier];
        }
        public static int GetTierChance(int level, int tier) {
            if (level >= StartingLevel && level <= MaxLevel && tier >= 1 && tier <= MaxRarityTier) return ShopOdds[level - StartingLevel][tier - 1];
            return 0;
        }
        /// <summary>
        /// Predicts the star a new recruit of this kind would reach through fusion, or 0 if it
        /// would not fuse. For a 1★ recruit, two owned 1★ copies and no 2★ give 0+(3/3) = 1 &lt; 3,
        /// so 2. Two 1★ copies and two 2★ give 2+1 = 3, so 3★. For a 2★ recruit, two owned 2★
        /// copies give 3.
        /// </summary>
        public int PurchaseFusionStar(int player, UnitKind kind, int recruitStar=1) {
            if(player<0 || player>=Players.Length || !Players[player].IsActive || (int)kind<0 || (int)kind>=Definitions.Length || recruitStar<1 || recruitStar>2) return 0;
            int ones=0, twos=0; foreach(SquadState squad in Players[player].Squads) if(squad.Kind==kind){ if(squad.Star==1) ones++; else if(squad.Star==2) twos++; }
            if(recruitStar==2) return twos<2 ? 0 : 3;
            if(ones<2) return 0; return twos+(ones+1)/3<3 ? 2 : 3;
        }
        /// <summary>
        /// Veteran offer chance by level: 0 below 6, 25% at 6, 50% at 7, and 100% at 8 and 9.
        /// </summary>
        public static int VeteranOfferChance(int level) { if(level>=8&&level<=9)return 100;if(level==7)return 50;if(level==6)return 25;return 0; }
        /// <summary>
        /// Chance that RefreshShop turns card 4 into a reinforcement offer: 0 on waves 1–2, 25% on
        /// 3–4, and 35% from wave 5.
        /// </summary>
        public static int ReinforcementOfferChance(int wave) { if(wave>=5)return 35;if(wave>=3)return 25;return 0; }
        /// <summary>
        /// A 2★ offer is valid when the unit is unlocked at this level and either the wave is 5 or
        /// later and the cost is at most 2, or the level is 6–7 with cost 1, or the level is 8–9
        /// with cost at most 2. This covers both the veteran roll and the reinforcement veteran in
        /// RefreshShop.
        /// </summary>
        public static bool CanOfferVeteran(int level,UnitKind kind,int wave=1){int id=(int)kind;return level>=StartingLevel&&level<=MaxLevel&&id>=0&&id<Definitions.Length&&Definitions[id].MinLevel<=level&&((wave>=5&&Definitions[id].Cost<=2)||(level>=6&&Definitions[id].Cost<=(level>=8?2:1)));}
        public static int RecruitPrice(UnitKind kind, int star=1) {
            int id=(int)kind; if(id<0 || id>=Definitions.Length || star<1 || star>2) return 0;
            // A 2★ recruit costs three copies plus one gold: cost 2 gives 7. Sell refunds only
            // 3×cost for it.
            return star!=2 ? Definitions[id].Cost : Definitions[id].Cost*3+1;
        }
        public int ShopPrice(int player, int card) {
            // An empty card (-1) falls through to RecruitPrice's range check and prices at 0.
            if (player < 0 || player >= Players.Length || card < 0 || card >= 5) return 0;
            CommanderState p = Players[player]; return RecruitPrice((UnitKind)p.Shop[card], p.ShopStars[card]);
        }

        /// <summary>
        /// Checks the card, then simulates the purchase on copies of the squads, and only then
        /// commits. A rejected purchase leaves gold, shop and squads untouched.
        /// </summary>
        public bool Buy(int player, int shopIndex) {
            if (!CanPlan(player)) return false;
            CommanderState p = Players[player]; if (shopIndex < 0 || shopIndex >= p.Shop.Length) return Fail("Choose a valid shop card.");
            int id = p.Shop[shopIndex]; if (id < 0 || id >= Definitions.Length) return Fail("That shop card has already been recruited.");
            UnitDef unit = Definitions[id]; int star = p.ShopStars[shopIndex]; int price = RecruitPrice(unit.Kind, star);
            // A 2★ card is accepted only at index 4, and only if it is still a valid veteran offer
            // at the current level and wave; any other star value is refused.
            if (star != 1 && (star != 2 || shopIndex != 4 || !CanOfferVeteran(p.Level, unit.Kind, Wave))) return Fail("That veteran offer is not valid at this level and wave.");
            if (p.Level < unit.MinLevel) return Fail("Reach commander level " + unit.MinLevel + " to recruit this squad.");
            if (p.Gold < price) return Fail("Not enough gold to recruit " + unit.Name + " (" + price + " gold).");
            // The trial squad borrows nextId without consuming it; the copies let Fuse run without
            // touching the live list.
            List<SquadState> proposed = new List<SquadState>(); foreach (SquadState squad in p.Squads) proposed.Add(squad.Copy()); proposed.Add(new SquadState(nextId, player, unit.Kind, star, -1, TargetPriority.Auto));
            Fuse(proposed); int bench=0; foreach(SquadState squad in proposed) if(squad.Slot==-1) bench++;
            // The bench is counted after fusion, so a full bench still accepts a copy that fuses
            // away. For example, a bench of 8 holding two 1★ copies rises to 9 with the recruit,
            // then falls to 7 when the three merge.
            if(bench>BenchCapacity) return Fail("Bench full. Deploy, sell, or recruit a copy that immediately fuses.");
            if(proposed.Count>p.DeploymentCap+BenchCapacity) return Fail("Owned squad limit reached. Train, sell, or recruit a copy that immediately fuses.");
            // The commit repeats the simulated add and Fuse on the live list. The emptied card
            // becomes -1 with star 1, and the returned fusion count chooses the message.
            p.Gold -= price; p.Shop[shopIndex] = -1; p.ShopStars[shopIndex]=1; p.Squads.Add(new SquadState(nextId++, player, unit.Kind, star, -1, TargetPriority.Auto)); int fused=Fuse(p.Squads);
            return Changed(p, fused>0 ? unit.Name + " recruited and fused!" : unit.Name + (star==2 ? " · 2★ veteran recruited to the bench." : " recruited to the bench."));
        }

        /// <summary>
        /// Always charges RerollCost and draws all five cards. ShopLocked is not consulted here; it
        /// only stops CompleteWave's automatic refresh.
        /// </summary>
        public bool Reroll(int player) {
            if (!CanPlan(player)) return false; CommanderState p = Players[player];
            if (p.Gold < RerollCost) return Fail("A reroll costs " + RerollCost + " gold.");
            p.Gold -= RerollCost;
            RefreshShop(p); return Changed(p, "New draft: five recruits available.");
        }
        public bool ToggleLock(int player) {
            // Flipping the lock still counts as a planning change, so Changed clears this
            // commander's ready vote.
            if (!CanPlan(player)) return false; CommanderState p = Players[player]; p.ShopLocked = !p.ShopLocked;
            return Changed(p, p.ShopLocked ? "Shop locked for the next council." : "Shop will refresh next council.");
        }
        public bool BuyXp(int player) {
            if (!CanPlan(player)) return false; CommanderState p = Players[player];
            if (p.XpToNextLevel == 0) return Fail("Army capacity is fully reinforced (32 squads).");
            if (p.Gold < XpCost) return Fail("Training costs " + XpCost + " gold for " + XpPerPurchase + " XP.");
            // Level and cap are recorded before AddXp so the message can tell a level-up from a
            // reinforcement that raised the cap, or from plain progress.
            p.Gold -= XpCost; int previousLevel=p.Level; int previousCap=p.DeploymentCap; AddXp(p, XpPerPurchase);
            return Changed(p, p.Level>previousLevel ? "Commander level " + p.Level + ": deployment capacity increased!" : p.DeploymentCap>previousCap ? "Reinforcements ready! Deploy up to "+p.DeploymentCap+" squads." : p.Level==MaxLevel ? "Gained "+XpPerPurchase+" reinforcement XP · "+p.Xp+" / "+p.XpToNextLevel+" toward another squad slot." : "Gained "+XpPerPurchase+" commander XP.");
        }
        public bool PlaceFlag(int player, float x, float z) {
            if (!CanPlan(player)) return false; CommanderState p = Players[player];
            // CommanderInfluence decides where the flag may go; the message only picks its wording
            // from whether any squad is deployed.
            if (!CommanderInfluence.CanPlaceFlag(this,player,x,z)) return Fail(p.DeployedCount>0 ? "Recall your entire field army before moving the war flag." : "Place your war flag inside this round's opening border.");
            // An exact repeat position is refused so that it does not clear the ready vote for
            // nothing.
            if (p.HasRally && p.RallyX == x && p.RallyZ == z) return Fail("Your war flag already stands here.");
            p.HasRally = true; p.RallyX = x; p.RallyZ=z; return Changed(p, "War flag planted. Deploy your army around its command area.");
        }
        public bool Deploy(int player, int squadId, int slot) {
            if (!CanPlan(player)) return false; CommanderState p = Players[player];
            SquadState squad = FindSquad(player, squadId); if (squad == null) return Fail("Select one of this commander's squads.");
            if(slot<0 || slot>=MapSlotCount) return Fail("Choose a marked deployment post.");
            // A squad already on this post may take it again only if it was free-placed; this
            // turns it back into an ordinary post placement.
            if (squad.Slot==slot && !squad.FreePlaced) return Fail("This squad already holds that post.");
            // Posts are unique across every commander, including inactive ones, and ApplySnapshot
            // checks the same rule.
            foreach(CommanderState viewedPlayer in Players) foreach(SquadState viewedSquad in viewedPlayer.Squads) if(!ReferenceEquals(viewedSquad,squad)&&viewedSquad.Slot==slot) return Fail("That post is already occupied.");
            // The cap is checked only when a squad enters the field from bench or staging; moving
            // a deployed squad between posts is always within cap.
            if(squad.Slot<0 && p.DeployedCount>=p.DeploymentCap) return Fail("Deployment cap reached. Train your commander or return a squad to staging.");
            squad.Slot = slot; squad.ClearPlacement(); return Changed(p, Definitions[(int)squad.Kind].Name + " assigned to post " + (slot+1) + ".");
        }
        /// <summary>
        /// Places a squad at free valley coordinates. It still gets a post index, which serves as
        /// its unique deployment identity.
        /// </summary>
        public bool DeployAt(int player, int squadId, float x, float y, float z) {
            if(!CanPlan(player)) return false; CommanderState p=Players[player]; SquadState squad=FindSquad(player,squadId); if(squad==null) return Fail("Select one of this commander's squads.");
            if(!p.HasRally) return Fail("Plant your war flag before deploying squads.");
            if(!IsDeploymentPositionValid(x,y,z)) return Fail("Choose a position inside the valley.");
            if(squad.Slot>=0 && squad.FreePlaced && squad.X==x && squad.Y==y && squad.Z==z) return Fail("This squad already holds that position.");
            if(squad.Slot<0 && p.DeployedCount>=p.DeploymentCap) return Fail("Deployment cap reached. Train your commander or return a squad to staging.");
            // A squad entering the field takes the lowest post index no squad of any commander
            // holds. With 0, 1 and 3 in use, it gets 2. A squad already deployed keeps its index.
            int slot=squad.Slot; if(slot<0){bool[] used=new bool[MapSlotCount]; foreach(CommanderState playerItem in Players) foreach(SquadState item in playerItem.Squads) if(item.Slot>=0&&item.Slot<used.Length) used[item.Slot]=true; for(int i=0;i<used.Length;i++) if(!used[i]){slot=i;break;} if(slot<0) return Fail("No deployment identities remain available.");}
            squad.Slot=slot;squad.X=x;squad.Y=y;squad.Z=z;squad.FreePlaced=true;return Changed(p,Definitions[(int)squad.Kind].Name+" deployed in the valley.");
        }
        /// <summary>
        /// Axis-aligned bounds of the valley: x from -175 to 175, height from -2 to 70, z from -220
        /// to 180. ApplySnapshot applies the same x and z limits to homes and flags.
        /// </summary>
        public static bool IsDeploymentPositionValid(float x, float y, float z) {return x>=-175f && x<=175f && y>=-2f && y<=70f && z>=-220f && z<=180f;}
        /// <summary>
        /// Slot -2 is army staging and slot -1 the shop bench. Only a deployed squad can move to
        /// staging here, and staging does not count against the bench.
        /// </summary>
        public bool BenchSquad(int player, int squadId) {
            if (!CanPlan(player)) return false; CommanderState p = Players[player];
            SquadState squad = FindSquad(player, squadId); if (squad == null) return Fail("Select one of this commander's squads.");
            if (squad.Slot == -2) return Fail("This squad is already in army staging.");
            if (squad.Slot==-1) return Fail("New recruits stay on the shop bench until first deployed.");
            squad.Slot = -2; squad.ClearPlacement(); return Changed(p, "Squad returned to army staging.");
        }
        public bool ReserveSquad(int player, int squadId) {
            if (!CanPlan(player)) return false; CommanderState p = Players[player];
            SquadState squad = FindSquad(player, squadId); if (squad == null) return Fail("Select one of this commander's squads.");
            if (squad.Slot==-1) return Fail("This squad is already on the shop bench.");
            // Entering the bench must respect BenchCapacity; SwapReserve gets around this because
            // it leaves the bench count unchanged.
            if (p.BenchCount >= BenchCapacity) return Fail("The shop bench is full. Swap with a reserve to keep both squads.");
            squad.Slot = -1; squad.ClearPlacement(); return Changed(p, "Squad moved to the shop bench.");
        }
        public bool SwapReserve(int player, int reserveId, int armyId) {
            if (!CanPlan(player)) return false;
            SquadState reserve = FindSquad(player, reserveId), active = FindSquad(player, armyId);
            if (reserve == null || active == null) return Fail("Both squads must belong to this commander.");
            // The reserve must sit on the shop bench (-1) and the other squad must be staged (-2)
            // or deployed (0 and up).
            if (reserve.Slot != -1 || active.Slot == -1 || active.Slot<-2) return Fail("Choose a shop reserve and a staged or deployed army squad.");
            if(active.Slot>=0&&active.FreePlaced&&!Players[player].HasRally) return Fail("Plant your war flag before deploying squads.");
            int slot = active.Slot;
            // The reserve takes over the other squad's slot and, for a free-placed squad, its
            // exact coordinates; the other squad then goes to the bench. Targeting priorities stay
            // with each squad.
            reserve.Slot = slot; reserve.ClearPlacement(); if(slot>=0&&active.FreePlaced){reserve.FreePlaced=true;reserve.X=active.X;reserve.Y=active.Y;reserve.Z=active.Z;}
            active.Slot = -1; active.ClearPlacement();
            return Changed(Players[player], "Reserve exchanged with the army. Both squads and targeting orders are retained.");
        }
        public bool Sell(int player, int squadId) {
            if (!CanPlan(player)) return false; CommanderState p = Players[player];
            SquadState squad = FindSquad(player, squadId); if (squad == null) return Fail("Select one of this commander's squads.");
            // The refund is cost times the copies a star represents: 1, 3 or 9. A 2★ of cost 2
            // returns 6, one less than RecruitPrice charged for it as a veteran.
            int copies = squad.Star==3 ? 9 : squad.Star==2 ? 3 : 1; int gold = Definitions[(int)squad.Kind].Cost * copies; p.Squads.Remove(squad); p.Gold += gold;
            return Changed(p, "Squad sold for " + gold + " gold.");
        }
        public bool SetTargetPriority(int player, int squadId, TargetPriority priority) {
            // Rejects any enum value outside the Auto to Strongest range, so raw integers cast to
            // TargetPriority cannot slip through.
            if (!CanPlan(player)) return false; if(priority<TargetPriority.Auto || priority>TargetPriority.Strongest) return Fail("Choose Auto, Air First, or Strongest targeting.");
            SquadState squad = FindSquad(player, squadId); if (squad == null) return Fail("Select one of this commander's squads.");
            if (squad.Priority == priority) return Fail("This squad already uses that targeting priority.");
            squad.Priority = priority; string label=priority==TargetPriority.AirFirst?"Air First":priority.ToString(); return Changed(Players[player], Definitions[(int)squad.Kind].Name + " target priority: " + label + ".");
        }
        /// <summary>
        /// Spends this commander's gold on an outpost shared by the whole party. expectedLevel must
        /// match the level the caller last saw.
        /// </summary>
        public bool UpgradeGarrison(int player, ForwardOutposts forts, int siteId, int expectedLevel) {
            if (!CanPlan(player)) return false;
            if (forts == null || siteId < 0 || siteId >= forts.States.Length) return Fail("Choose an unlocked garrison.");
            ForwardOutpostState site = forts.States[siteId];
            if (site.UnlockWave > Wave || !site.Built || site.Destroyed || site.Health <= 0f) return Fail("Complete and defend the watchtower before upgrading it.");
            if (site.UpgradeLevel >= 2) return Fail("This garrison is fully equipped.");
            // If another commander upgraded first, the stale request fails instead of paying for
            // the next level unseen.
            if (site.UpgradeLevel != expectedLevel) return Fail("Another commander already upgraded this garrison. Review its new equipment.");
            int cost = ForwardOutposts.UpgradeCost(site.UpgradeLevel); CommanderState p = Players[player];
            if (p.Gold < cost) return Fail("This garrison upgrade costs " + cost + " gold from your bank.");
            p.Gold -= cost; site.UpgradeLevel++; float previousMaxHealth = site.MaxHealth;
            site.MaxHealth = ForwardOutposts.HealthForSite(site.Id, ActivePlayerCount, site.UpgradeLevel);
            // The outpost heals by exactly the rise in maximum health, capped at the new maximum.
            // At 250 of 300, a new maximum of 400 gives 350.
            site.Health = Math.Min(site.MaxHealth, site.Health + Math.Max(0f, site.MaxHealth - previousMaxHealth));
            return Changed(p, p.Name + " funded " + site.Name + "'s " + ForwardOutposts.EquipmentName(site.UpgradeLevel) + " for " + cost + " gold. Its defenses are shared.");
        }
        public bool ToggleReady(int player) {
            if (!CanPlan(player)) return false; CommanderState p = Players[player];
            // Readying needs a war flag, unless the commander owns no squads at all; un-readying
            // never needs one.
            if (!p.Ready && p.Squads.Count>0 && !p.HasRally) return Fail("Plant your war flag before readying this army.");
            // all starts false when nobody is active, so an empty party can never start combat.
            p.Ready = !p.Ready; bool all = ActivePlayerCount>0; foreach(CommanderState commander in Players) if(commander.IsActive && !commander.Ready) all=false;
            // The economy and contract are captured at the moment combat begins, so opening banks
            // and participants reflect the final council state.
            if (all) { Phase = Phase.Combat; CaptureWaveEconomy(); CaptureContract(); LastMessage = "The warhorn sounds. Defend the gate!"; }
            else LastMessage = p.Name + (p.Ready ? " is ready. Awaiting the other active commanders." : " returned to planning.");
            return true;
        }
        public bool ToggleContractConsent(int player) { return CanPlan(player) && Fail(IsContractMilestone(Wave) ? "This milestone boss is part of the wave. Prepare the marked approach, then ready up." : "Milestone bosses arrive on waves 5, 10, 12, 15 and 20."); }

        /// <summary>
        /// Milestones fall on waves 5, 10, 15 and 20, plus wave 12.
        /// </summary>
        public static bool IsContractMilestone(int wave){ return wave==12 || (wave>=5 && wave<=20 && wave%5==0); }
        /// <summary>
        /// The reward unit's cost tier: 3 before wave 10, 4 from 10 to 19, and 5 from wave 20.
        /// </summary>
        public static int ContractRewardTier(int wave){ return wave<20 ? (wave<10?3:4) : 5; }
        /// <summary>
        /// Contract XP: 6 before wave 10, 8 for 10–14, 12 for 15–19, and 16 from 20. Wave 12 gives
        /// tier 4 and 8 XP.
        /// </summary>
        public static int ContractRewardXp(int wave){ return wave<20 ? (wave<15?(wave<10?6:8):12) : 16; }
        /// <summary>
        /// Participants are the commanders active at capture, which matches waveParticipants when
        /// both are captured together; ApplySnapshot requires that match during combat.
        /// </summary>
        private void CaptureContract(){ ContractWave=IsContractMilestone(Wave)?Wave:0; ContractCommitted=ContractWave!=0 && ActivePlayerCount>0; ContractResolved=ContractSucceeded=false; contractParticipants=new bool[MaxPlayers]; if(ContractCommitted) for(int i=0;i<MaxPlayers;i++) contractParticipants[i]=Players[i].IsActive; }
        public bool IsContractCommitted(int wave){return ContractCommitted && ContractWave==wave;}
        /// <summary>
        /// Makes sure the current combat wave's milestone boss has a committed contract, capturing
        /// it now if needed, and reports whether it has one.
        /// </summary>
        public bool PrepareMilestoneBoss(int wave)
        {
            if(Phase!=Phase.Combat || Wave!=wave || !IsContractMilestone(wave)) return false;
            if(!IsContractCommitted(wave)) CaptureContract();
            return IsContractCommitted(wave);
        }
        /// <summary>
        /// The queue check covers every participant before anyone is paid, so a success rewards
        /// either all of them or none. Each participant gets ContractRewardXp and one queued unit,
        /// drawn uniformly from the units whose Cost equals the reward tier.
        /// </summary>
        public bool ResolveContract(bool success){ if(Phase!=Phase.Combat || !IsContractCommitted(Wave) || ContractResolved) return Fail("This bounty contract cannot resolve again."); if(success) for(int i=0;i<MaxPlayers;i++) if(contractParticipants[i] && Players[i].PendingContractRewards.Count>=MaxQueuedContractRewards) return Fail("The campaign reward queue is already full."); ContractResolved=true; ContractSucceeded=success; if(success){for(int i=0;i<MaxPlayers;i++) if(contractParticipants[i]){ CommanderState p=Players[i]; AddXp(p,ContractRewardXp(ContractWave)); List<int> eligible=new List<int>(); int tier=ContractRewardTier(ContractWave); for(int u=0;u<Definitions.Length;u++) if(Definitions[u].Cost==tier) eligible.Add(u); p.PendingContractRewards.Add(eligible[random.Next(eligible.Count)]);} } LastMessage=success?"Milestone boss defeated. Every participating commander earned a recruit and XP.":"Milestone boss breached its objective. No bonus reward was granted."; return true; }
        /// <summary>
        /// Takes the oldest queued reward first and runs the same trial fusion and capacity check
        /// as Buy, at 1★ and with no gold. If there is no room, the reward stays queued.
        /// </summary>
        public bool ClaimContractReward(int player){ if(!CanPlan(player)) return false; CommanderState p=Players[player]; if(p.PendingContractRewards.Count==0) return Fail("No bounty recruit is waiting."); UnitKind kind=(UnitKind)p.PendingContractRewards[0]; List<SquadState> proposed=new List<SquadState>(); foreach(SquadState squad in p.Squads) proposed.Add(squad.Copy()); proposed.Add(new SquadState(nextId,player,kind,1,-1,TargetPriority.Auto)); Fuse(proposed); int bench=0; foreach(SquadState squad in proposed) if(squad.Slot==-1) bench++; if(bench>BenchCapacity || proposed.Count>p.DeploymentCap+BenchCapacity) return Fail("Make room or fuse a matching copy. Your bounty recruit remains queued."); p.PendingContractRewards.RemoveAt(0); p.Squads.Add(new SquadState(nextId++,player,kind,1,-1,TargetPriority.Auto)); Fuse(p.Squads); return Changed(p,Definitions[(int)kind].Name+" claimed from the bounty contract."); }

        public bool DamageFortress(float amount) {
            if (Phase != Phase.Combat) return Fail("Fortress damage only applies during combat.");
            // NaN, infinite, zero and negative amounts are refused, so health only ever falls.
            if (float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return Fail("Fortress damage must be positive.");
            FortressHealth = Math.Max(0f, FortressHealth - amount);
            // An open contract is failed before the phase becomes Defeat, because ResolveContract
            // only works in Combat. Then the economy is cleared and every ready vote is reset.
            if (FortressHealth <= 0f) { if(IsContractCommitted(Wave)&&!ContractResolved) ResolveContract(false);Phase = Phase.Defeat; LostWaves++; ClearWaveEconomy(); foreach (CommanderState player in Players) player.Ready = false; LastMessage = "The fortress has fallen. Rally and try again."; }
            else LastMessage = "Enemies breached the gate! Fortress: " + (int)FortressHealth + ".";
            return true;
        }

        /// <summary>
        /// Captures the wave once: it marks who takes part and records their opening banks, then
        /// empties the bounty pool.
        /// </summary>
        public bool CaptureWaveEconomy()
        {
            if(Phase!=Phase.Combat) return Fail("Wave economy can only open during combat.");
            // Repeated calls do not take the banks again; they succeed only if the existing
            // capture belongs to the current wave.
            if(WaveEconomyCaptured) return WaveEconomyWave==Wave;
            if(ActivePlayerCount<1) return Fail("A wave needs an active commander."); WaveEconomyCaptured=true;WaveEconomyWave=Wave;WaveBountyUnits=0;
            for(int i=0;i<MaxPlayers;i++) { waveParticipants[i] = Players[i].IsActive; waveStartGold[i] = Players[i].IsActive ? Players[i].Gold : 0; } return true;
        }
        public bool RecordBounty(int goldUnits)
        {
            if(Phase!=Phase.Combat || !WaveEconomyCaptured || WaveEconomyWave!=Wave) return Fail("Kill bounties require the current captured combat wave.");
            // Each bounty must be 0 to 1800 units (15 coins) and a multiple of 12 units (a tenth
            // of a coin). The pool check subtracts rather than adds, so the test itself cannot
            // overflow.
            if(goldUnits<0 || goldUnits>15*GoldUnitsPerCoin || goldUnits%(GoldUnitsPerCoin/10)!=0 || WaveBountyUnits>MaxBountyPoolUnits-goldUnits) return Fail("Kill bounty must be zero to fifteen gold in tenths, within the wave pool limit.");
            WaveBountyUnits+=goldUnits; return true;
        }
        /// <summary>
        /// Returns the gold captured at wave start when one is held, and the live bank otherwise.
        /// </summary>
        public int WaveStartBank(int player){return player>=0 && player<MaxPlayers ? (WaveEconomyCaptured ? waveStartGold[player] : Players[player].Gold) : 0;}
        /// <summary>
        /// An even integer split of the pool among participants; 1000 units over 3 participants
        /// gives each 333, and the remainder is dropped.
        /// </summary>
        public int RawBountyShareUnits(int player){int participants=WaveParticipantCount; return player>=0 && player<MaxPlayers && waveParticipants[player] && participants!=0 ? WaveBountyUnits/participants : 0;}
        /// <summary>
        /// The soft bounty cap in coins grows with the wave, clamped to 1–25: wave 1 gives 6, wave
        /// 6 gives 12, and wave 25 gives 6+24*6/5 = 34.
        /// </summary>
        public static int BountyLimitCoins(int wave){ return 6+(Math.Max(1,Math.Min(MaxWaves,wave))-1)*6/5;}
        /// <summary>
        /// 8 coins, plus one more every three waves, up to +7: wave 1 pays 8, wave 4 pays 9, and
        /// wave 22 onward pays 15.
        /// </summary>
        public static int BaseIncome(int wave){return 8+Math.Min(7,Math.Max(0,(wave-1)/3));}
        /// <summary>
        /// 2 XP, plus one more every four waves, up to +5: wave 1 gives 2, and wave 21 onward gives
        /// 7.
        /// </summary>
        public static int PassiveExperience(int wave){return 2+Math.Min(5,Math.Max(0,(wave-1)/4));}
        /// <summary>
        /// Replaces, rather than adds to, the outpost reward for the captured wave. Out-of-range
        /// values or a call outside captured combat return false and leave LastMessage as it was.
        /// </summary>
        public bool SetForwardOutpostRewards(int count,int gold,int xp){ if(Phase!=Phase.Combat||!WaveEconomyCaptured||WaveEconomyWave!=Wave||count<0||count>6||gold<0||gold>MaxOutpostGold||xp<0||xp>MaxOutpostXp) return false; WaveOutpostCount=count; WaveOutpostGold=gold; WaveOutpostXp=xp; return true; }
        public int PendingBountyShareUnits(int player)
        {
            // Uses long because the cap can reach 4080 units and the raw share can reach
            // 120000000, and their product overflows int.
            long raw = RawBountyShareUnits(player); long cap=BountyLimitCoins(WaveEconomyCaptured ? WaveEconomyWave : Wave)*GoldUnitsPerCoin;
            // Diminishing returns: cap*raw/(cap+raw) approaches the cap but stays below it. At
            // wave 1 the cap is 720 units; a raw share of 720 gives 360, and 2160 gives 540.
            return raw>0 ? (int)(cap*raw/(cap+raw)) : 0;
        }
        /// <summary>
        /// Streak bonus: 0 for no streak, 1 for a streak of one, 2 for two or three, and 3 for four
        /// or more.
        /// </summary>
        public static int FlawlessBonus(int streak){return streak<=0?0:streak==1?1:streak>=4?3:2;}

        public bool CompleteWave(bool won){ return CompleteWave(won,0); }
        /// <summary>
        /// Finishes the combat wave: leaked counts what got through, won reports the outcome, and
        /// the fortress must still stand for a win to pay.
        /// </summary>
        public bool CompleteWave(bool won,int leaked)
        {
            if(Phase!=Phase.Combat) return Fail("A wave can only complete during combat."); if(leaked<0) return Fail("Wave leak count cannot be negative.");
            // A wave that reaches completion uncaptured is captured now, with banks as they stand
            // at this moment.
            if(!WaveEconomyCaptured && !CaptureWaveEconomy()) return false;
            // An open milestone contract counts as failed if the wave ends before it resolves, and
            // this happens while still in Combat.
            if(IsContractCommitted(Wave)&&!ContractResolved) ResolveContract(false);
            // Dry run: each participant's full pay is computed first. If any bank would pass
            // int.MaxValue, the call fails before any state changes.
            if(won && FortressHealth>0f) for(int i=0;i<MaxPlayers;i++) if(waveParticipants[i])
            {
                CommanderState player=Players[i]; int flawless=leaked==0?Math.Min(MaxWaves,player.FlawlessStreak+1):0;
                // Mirrors the real payout: base pay, outpost gold, interest, the bonus for the
                // streak this wave would produce, and whole coins from carried units plus the
                // bounty share.
                long projected=BaseIncome(Wave)+WaveOutpostGold+Math.Min(5,waveStartGold[i]/10)+FlawlessBonus(flawless)+((long)player.GoldRemainderUnits+PendingBountyShareUnits(i))/GoldUnitsPerCoin;
                if(player.Gold+projected>int.MaxValue) return Fail("Wave payment would exceed the bank limit.");
            }
            // Both outcomes clear every commander's ready vote and contract consent.
            foreach(CommanderState p in Players){p.Ready=false;p.ContractConsent=false;}
            // A win reported with the fortress at zero health is still counted as a loss.
            if(!won || FortressHealth<=0f){LostWaves++;Phase=Phase.Defeat;ClearWaveEconomy();LastMessage="The defense has broken. Rally and try again.";return true;}
            WonWaves++;
            for(int i=0;i<MaxPlayers;i++) if(waveParticipants[i])
            {
                CommanderState player=Players[i];player.FlawlessStreak=leaked==0?Math.Min(MaxWaves,player.FlawlessStreak+1):0;
                player.LastWaveInterest=Math.Min(5,waveStartGold[i]/10);player.LastWaveFlawless=FlawlessBonus(player.FlawlessStreak);
                player.LastWaveRawBountyUnits=RawBountyShareUnits(i);player.LastWaveBountyUnits=PendingBountyShareUnits(i);int bountyTotal=player.GoldRemainderUnits+player.LastWaveBountyUnits;
                // Only whole coins leave the unit pool; the rest carries over. A carry of 50 plus
                // a share of 250 gives 300 units: 2 coins paid and 60 kept.
                player.GoldRemainderUnits=bountyTotal%GoldUnitsPerCoin;player.LastWaveBaseIncome=BaseIncome(Wave);player.LastWaveOutpostGold=WaveOutpostGold;player.LastWaveOutpostXp=WaveOutpostXp;player.LastWaveXp=PassiveExperience(Wave)+WaveOutpostXp;
                // For example, at wave 4 with no outpost, an opening bank of 37 gives interest of
                // 3, and a first flawless wave gives 1. With those 300 units, that pays 9+0+3+1+2
                // = 15 gold.
                player.LastWaveIncome=player.LastWaveBaseIncome+player.LastWaveOutpostGold+player.LastWaveInterest+player.LastWaveFlawless+bountyTotal/GoldUnitsPerCoin;
                player.Gold+=player.LastWaveIncome;AddXp(player,player.LastWaveXp);
                // An unlocked shop is drawn for the coming wave (capped at MaxWaves) so that
                // reinforcement odds follow the next wave; a locked shop keeps its cards.
                if(!player.ShopLocked) RefreshShop(player,Math.Min(Wave+1,MaxWaves));
            }
            // Cleared only after the loop, because the bounty share methods read the pool and
            // participants that this wipes.
            ClearWaveEconomy();
            // Clearing the last wave ends the session in Victory; Wave stays at MaxWaves.
            if(Wave>=MaxWaves)
            {
                Phase=Phase.Victory;
                LastMessage = "Twenty-five waves repelled. The mountain stronghold stands!";
            }
            else{Wave++;Phase=Phase.Council;LastMessage="Your army holds its posts. Wave pay, shared bounty and experience have been awarded"+(leaked==0?" with a flawless bonus":"")+". Reinforce and expand for wave "+Wave+".";}
            return true;
        }
        /// <summary>
        /// Zeroes the arrays in place; exported snapshots hold clones, so they are not affected.
        /// </summary>
        private void ClearWaveEconomy(){WaveEconomyCaptured=false;WaveEconomyWave=WaveBountyUnits=WaveOutpostCount=WaveOutpostGold=WaveOutpostXp=0;Array.Clear(waveStartGold,0,MaxPlayers);Array.Clear(waveParticipants,0,MaxPlayers);}
        /// <summary>
        /// Looks up only the given commander's squads, so a command cannot act on another
        /// commander's squad by id.
        /// </summary>
        public SquadState FindSquad(int player, int id) {
            if (player < 0 || player >= Players.Length) return null;
            foreach (SquadState squad in Players[player].Squads) if (squad.Id == id) return squad; return null;
        }
        /// <summary>
        /// Gathers squads on posts or free positions from active commanders only; benched and
        /// staged squads are left out.
        /// </summary>
        public List<SquadState> DeployedSquads() { List<SquadState> squads = new List<SquadState>(); foreach (CommanderState player in Players) if(player.IsActive) foreach (SquadState squad in player.Squads) if (squad.Slot >= 0) squads.Add(squad); return squads; }
        /// <summary>
        /// Counts each deployed unit kind once toward its faction and once toward its class. Two
        /// deployed Rangers and one Arbalest give Woodland 1, Crown 1 and Marksmen 2.
        /// </summary>
        public Dictionary<string, int> GetSynergies(int player) {
            Dictionary<string, int> counts = new Dictionary<string, int>();
            if (player < 0 || player >= Players.Length || !Players[player].IsActive) return counts;
            HashSet<UnitKind> kinds = new HashSet<UnitKind>();
            foreach (SquadState squad in Players[player].Squads) {
                if(squad.Slot<0)continue; if (!kinds.Add(squad.Kind)) continue;
                UnitDef def = Definitions[(int)squad.Kind]; Increment(counts,def.Faction);Increment(counts,def.Class);
            }
            return counts;
        }
        public string[] GetActiveSynergies(int player) { return new string[0]; }
        /// <summary>
        /// The kinds listed below are always one model; every other squad fields 3, 5 or 7 members
        /// at 1★, 2★ or 3★.
        /// </summary>
        public static int MemberCount(UnitKind kind,int star){
            if((int)kind<0||(int)kind>=Definitions.Length)return 0;
            switch(kind){case UnitKind.BombardCannon: case UnitKind.MortarBattery: case UnitKind.WyrmBane: case UnitKind.AetherColossus: case UnitKind.DwarfGyrocopter: case UnitKind.IronrootAncient: case UnitKind.TempestArchon: return 1;}
            return star>=3?7:star==2?5:3;
        }
        /// <summary>
        /// Squad health scales with stars, then splits across members: a 2★ Ranger has 105×2.4/5 =
        /// 50.4 per member.
        /// </summary>
        public static float HealthPerMember(UnitKind kind,int star){int members=MemberCount(kind,star);return members>0?Definitions[(int)kind].Health*StarScale(star)/members:0f;}
        public static float DamagePerMember(UnitKind kind,int star){int members=MemberCount(kind,star);return members>0?Definitions[(int)kind].Damage*StarScale(star)/members:0f;}
        public float DamageMultiplier(SquadState squad){return squad==null?1f:StarScale(squad.Star);}
        public float HealthMultiplier(SquadState squad){return squad==null?1f:StarScale(squad.Star);}
        public float RangeBonus(SquadState squad){return 0f;}
        /// <summary>
        /// Only Frost Mages slow their targets, by a factor of 0.75.
        /// </summary>
        public float SlowFactor(SquadState squad){return squad==null||squad.Kind!=UnitKind.FrostMage?1f:.75f;}

        /// <summary>
        /// Every array and squad is cloned, so changes made to the model after export never show up
        /// in the snapshot.
        /// </summary>
        public CouncilSnapshot ExportSnapshot() {
            CouncilSnapshot snapshot = new CouncilSnapshot { Phase = Phase, Wave = Wave, FortressHealth = FortressHealth, WonWaves = WonWaves, LostWaves = LostWaves, LastMessage = LastMessage, NextId = nextId, Players = new CommanderSnapshot[MaxPlayers],
                WaveEconomyCaptured=WaveEconomyCaptured, WaveEconomyWave=WaveEconomyWave, WaveBountyUnits=WaveBountyUnits, WaveOutpostCount=WaveOutpostCount, WaveOutpostGold=WaveOutpostGold, WaveOutpostXp=WaveOutpostXp,
                WaveStartGold=(int[])waveStartGold.Clone(), WaveParticipants=(bool[])waveParticipants.Clone(),
                ContractWave=ContractWave, ContractCommitted=ContractCommitted, ContractResolved=ContractResolved, ContractSucceeded=ContractSucceeded,
                ContractParticipants=(bool[])contractParticipants.Clone() }; for (int playerIndex=0;playerIndex<MaxPlayers;playerIndex++) { CommanderState p = Players[playerIndex];
                CommanderSnapshot player = new CommanderSnapshot { Id=p.Id,Name=p.Name,IsActive=p.IsActive,Gold=p.Gold,Level=p.Level,Xp=p.Xp,Reinforcements=p.Reinforcements,Ready=p.Ready,ShopLocked=p.ShopLocked,
                    ContractConsent=p.ContractConsent,PendingContractRewards=p.PendingContractRewards.ToArray(),GoldRemainderUnits=p.GoldRemainderUnits,FlawlessStreak=p.FlawlessStreak,LastWaveIncome=p.LastWaveIncome,LastWaveInterest=p.LastWaveInterest,LastWaveBaseIncome=p.LastWaveBaseIncome,LastWaveXp=p.LastWaveXp,LastWaveOutpostGold=p.LastWaveOutpostGold,LastWaveOutpostXp=p.LastWaveOutpostXp,LastWaveFlawless=p.LastWaveFlawless,LastWaveBountyUnits=p.LastWaveBountyUnits,LastWaveRawBountyUnits=p.LastWaveRawBountyUnits,HasHome=p.HasHome,HomeX=p.HomeX,HomeZ=p.HomeZ,HasRally=p.HasRally,RallyX=p.RallyX,RallyZ=p.RallyZ,
                    Shop = (int[])p.Shop.Clone(), ShopStars=(int[])p.ShopStars.Clone(), Squads = new SquadState[p.Squads.Count] }; for (int i = 0; i < p.Squads.Count; i++) player.Squads[i] = p.Squads[i].Copy();
                snapshot.Players[playerIndex] = player; }
            return snapshot;
        }

        /// <summary>
        /// Checks the snapshot's campaign, economy, contract and commanders first, building new
        /// commanders in a separate array. Live state is written only after every check has passed.
        /// </summary>
        public bool ApplySnapshot(CouncilSnapshot snapshot) {
            if (snapshot == null || snapshot.Players == null || snapshot.Players.Length != MaxPlayers) return Fail("Snapshot must include all four commander slots.");
            // The phase must be one of four enum values (0–3), the counters must fit within
            // MaxWaves, and fortress health must be a finite number from 0 to 100.
            if ((int)snapshot.Phase < 0 || (int)snapshot.Phase > 3 || snapshot.Wave < 1 || snapshot.Wave > MaxWaves || snapshot.WonWaves < 0 || snapshot.WonWaves > MaxWaves || snapshot.LostWaves < 0 || snapshot.LostWaves > MaxWaves || snapshot.NextId < 1 || snapshot.NextId == int.MaxValue || float.IsNaN(snapshot.FortressHealth) || float.IsInfinity(snapshot.FortressHealth) || snapshot.FortressHealth < 0f || snapshot.FortressHealth > 100f) return Fail("Snapshot contains invalid campaign state.");
            // A captured economy must belong to a Combat snapshot of the same wave; without a
            // capture, every wave figure must be zero.
            if (snapshot.WaveStartGold == null || snapshot.WaveStartGold.Length != MaxPlayers || snapshot.WaveParticipants == null || snapshot.WaveParticipants.Length != MaxPlayers ||
                snapshot.WaveBountyUnits < 0 || snapshot.WaveBountyUnits > MaxBountyPoolUnits || snapshot.WaveBountyUnits % (GoldUnitsPerCoin/10) != 0 || snapshot.WaveOutpostCount < 0 || snapshot.WaveOutpostCount > 6 || snapshot.WaveOutpostGold < 0 || snapshot.WaveOutpostGold > MaxOutpostGold || snapshot.WaveOutpostXp < 0 || snapshot.WaveOutpostXp > MaxOutpostXp ||
                (snapshot.WaveEconomyCaptured && (snapshot.Phase != Phase.Combat || snapshot.WaveEconomyWave != snapshot.Wave) || !snapshot.WaveEconomyCaptured && (snapshot.WaveEconomyWave != 0 || snapshot.WaveBountyUnits != 0 || snapshot.WaveOutpostCount != 0 || snapshot.WaveOutpostGold != 0 || snapshot.WaveOutpostXp != 0))) return Fail("Snapshot contains invalid wave economy state.");
            // A non-participant must have an opening bank of 0, and participants may exist only
            // while an economy is captured.
            int waveParticipantCount = 0; for (int i=0;i<MaxPlayers;i++) { if (snapshot.WaveParticipants[i])waveParticipantCount++; if (snapshot.WaveStartGold[i] < 0 || (!snapshot.WaveParticipants[i] && snapshot.WaveStartGold[i] != 0) || (!snapshot.WaveEconomyCaptured && snapshot.WaveParticipants[i])) return Fail("Snapshot contains invalid opening banks or wave participants."); }
            if (snapshot.WaveEconomyCaptured && waveParticipantCount == 0) return Fail("A captured economy needs wave participants.");
            // Contract flags must nest: resolved implies committed, succeeded implies resolved,
            // and a committed contract needs a milestone wave. Participants must exist exactly
            // when the contract is committed.
            if (snapshot.ContractParticipants == null || snapshot.ContractParticipants.Length != MaxPlayers || (snapshot.ContractWave != 0 && !IsContractMilestone(snapshot.ContractWave)) || (snapshot.ContractCommitted && snapshot.ContractWave == 0) || (snapshot.ContractResolved && !snapshot.ContractCommitted) || (snapshot.ContractSucceeded && !snapshot.ContractResolved)) return Fail("Snapshot contains invalid bounty contract state.");
            {int contractCount=0; foreach(bool joined in snapshot.ContractParticipants) if(joined) contractCount++; if((snapshot.ContractCommitted && contractCount==0) || (!snapshot.ContractCommitted && contractCount!=0)) return Fail("Contract participants are invalid.");}
            // In captured combat on a milestone wave, the boss contract must be committed for that
            // wave, and its participants must be exactly the wave's participants.
            if(snapshot.Phase==Phase.Combat && snapshot.WaveEconomyCaptured) { if(IsContractMilestone(snapshot.Wave) && (!snapshot.ContractCommitted || snapshot.ContractWave!=snapshot.Wave)) return Fail("A milestone combat snapshot must include its boss."); if(snapshot.ContractCommitted) for(int i=0;i<MaxPlayers;i++) if(snapshot.ContractParticipants[i]!=snapshot.WaveParticipants[i]) return Fail("Boss rewards must belong to the captured wave participants."); }
            // The ids and posts sets span all four commanders, so duplicates are rejected even
            // across different players.
            CommanderState[] loaded = new CommanderState[MaxPlayers]; HashSet<int> ids = new HashSet<int>(); HashSet<int> slots = new HashSet<int>(); int highestLoadedId=0;
            for(int playerIndex=0;playerIndex<MaxPlayers;playerIndex++) {
                CommanderSnapshot raw = snapshot.Players[playerIndex];
                // Enforces the XP invariants AddXp keeps: below MaxLevel, XP stays under the
                // level's requirement and there are no reinforcements. At MaxLevel, XP stays under
                // the next rank's price, or is 0 at full rank. Payout figures stay within what
                // CompleteWave can produce.
                if (raw == null || raw.Id != playerIndex || raw.Gold < 0 || raw.Level < StartingLevel || raw.Level>MaxLevel || raw.Xp < 0 || (raw.Level < MaxLevel && raw.Xp >= XpRequirement(raw.Level)) || raw.Reinforcements < 0 || raw.Reinforcements>MaxReinforcements || (raw.Level < MaxLevel && raw.Reinforcements!=0) || (raw.Level==MaxLevel && (raw.Reinforcements==MaxReinforcements ? raw.Xp!=0 : raw.Xp>=ReinforcementXp(raw.Reinforcements))) || (!raw.IsActive && raw.Ready) || raw.Shop == null || raw.Shop.Length != 5 || raw.ShopStars == null || raw.ShopStars.Length != 5 || raw.Squads == null || raw.PendingContractRewards == null || raw.PendingContractRewards.Length > MaxQueuedContractRewards || (raw.ContractConsent && (!raw.IsActive || !IsContractMilestone(snapshot.Wave))) || raw.GoldRemainderUnits < 0 || raw.GoldRemainderUnits >= GoldUnitsPerCoin || raw.FlawlessStreak < 0 || raw.FlawlessStreak > MaxWaves || raw.LastWaveIncome < 0 || raw.LastWaveBaseIncome < 0 || raw.LastWaveBaseIncome > BaseIncome(MaxWaves) || raw.LastWaveXp < 0 || raw.LastWaveXp > PassiveExperience(MaxWaves)+MaxOutpostXp || raw.LastWaveOutpostGold < 0 || raw.LastWaveOutpostGold > MaxOutpostGold || raw.LastWaveOutpostXp < 0 || raw.LastWaveOutpostXp > MaxOutpostXp || raw.LastWaveInterest < 0 || raw.LastWaveInterest > 5 || raw.LastWaveFlawless < 0 || raw.LastWaveFlawless > 3 || raw.LastWaveBountyUnits < 0 || raw.LastWaveBountyUnits >= BountyLimitCoins(MaxWaves)*GoldUnitsPerCoin || raw.LastWaveRawBountyUnits < 0 || raw.LastWaveRawBountyUnits > MaxBountyPoolUnits || raw.LastWaveBountyUnits>raw.LastWaveRawBountyUnits || float.IsNaN(raw.HomeX) || float.IsInfinity(raw.HomeX) || float.IsNaN(raw.HomeZ) || float.IsInfinity(raw.HomeZ) || raw.HasHome && (raw.HomeX<-175f || raw.HomeX>175f||raw.HomeZ<-220f||raw.HomeZ>180f) ||
                    float.IsNaN(raw.RallyX) || float.IsInfinity(raw.RallyX) || float.IsNaN(raw.RallyZ) || float.IsInfinity(raw.RallyZ) || raw.HasRally && (raw.RallyX < -175f || raw.RallyX > 175f || raw.RallyZ < -220f || raw.RallyZ > 180f) ||
                    (!raw.HasRally && (raw.RallyX != 0f || raw.RallyZ != 0f)) || raw.Squads.Length > BenchCapacity + GetDeploymentCap(raw.Level) + raw.Reinforcements) return Fail("Snapshot contains invalid commander state.");
                CommanderState player = new CommanderState(playerIndex, raw.Name ?? "Commander " + (playerIndex + 1), raw.IsActive) { Gold=raw.Gold,Level=raw.Level,Xp=raw.Xp,Reinforcements=raw.Reinforcements,
                    GoldRemainderUnits=raw.GoldRemainderUnits,FlawlessStreak=raw.FlawlessStreak,LastWaveIncome=raw.LastWaveIncome,LastWaveInterest=raw.LastWaveInterest,LastWaveBaseIncome=raw.LastWaveBaseIncome,LastWaveXp=raw.LastWaveXp,LastWaveOutpostGold=raw.LastWaveOutpostGold,LastWaveOutpostXp=raw.LastWaveOutpostXp,LastWaveFlawless=raw.LastWaveFlawless,LastWaveBountyUnits=raw.LastWaveBountyUnits,LastWaveRawBountyUnits=raw.LastWaveRawBountyUnits,HasHome=raw.HasHome,HomeX=raw.HomeX,HomeZ=raw.HomeZ,HasRally=raw.HasRally,RallyX=raw.RallyX,RallyZ=raw.RallyZ,
                    Ready=raw.Ready,ShopLocked=raw.ShopLocked,ContractConsent=raw.ContractConsent,Shop=(int[])raw.Shop.Clone(),ShopStars=(int[])raw.ShopStars.Clone() };
                // -1 marks an emptied card; any other value must index Definitions.
                foreach(int kind in player.Shop) if (kind < -1 || kind >= Definitions.Length) return Fail("Snapshot contains an invalid draft card.");
                // A 2★ is allowed only on card index 4 holding a unit, and it must pass the same
                // veteran rule Buy applies.
                for(int i=0;i<5;i++) { int stars=player.ShopStars[i]; if(stars!=1 && (stars!=2 || i!=4 || player.Shop[i]<0 || !CanOfferVeteran(player.Level,(UnitKind)player.Shop[i],snapshot.Wave))) return Fail("Snapshot contains an invalid veteran offer."); }
                // Queued contract rewards must be units of cost 3 or more, the lowest tier
                // ContractRewardTier gives.
                foreach(int kind in raw.PendingContractRewards) { if(kind<0 || kind>=Definitions.Length || Definitions[kind].Cost<3) return Fail("Snapshot contains an invalid queued bounty recruit."); player.PendingContractRewards.Add(kind); }
                foreach(SquadState squad in raw.Squads) {
                    // A free-placed squad must hold a post index and a valid valley position, and
                    // deployed post indices must not repeat.
                    if(squad==null || squad.Id<1 || squad.Id>=int.MaxValue-1 || !ids.Add(squad.Id) || squad.Owner!=playerIndex || (int)squad.Kind<0 || (int)squad.Kind>=Definitions.Length || squad.Star<1 || squad.Star>3 || squad.Slot<-2 || squad.Slot>=MapSlotCount || squad.FreePlaced&&(squad.Slot<0||!IsDeploymentPositionValid(squad.X,squad.Y,squad.Z)) || squad.Priority<TargetPriority.Auto || squad.Priority>TargetPriority.Strongest || squad.Slot>=0 && !slots.Add(squad.Slot)) return Fail("Snapshot contains invalid or overlapping squads.");
                    // Tracks the highest id loaded so that nextId can be moved past it.
                    highestLoadedId=Math.Max(highestLoadedId,squad.Id); player.Squads.Add(squad.Copy()); }
                // Capacity is checked again after loading, using the commander's own bench,
                // deployed and staging counts.
                if (player.BenchCount > BenchCapacity || player.DeployedCount > player.DeploymentCap || player.StagingCount > player.DeploymentCap + BenchCapacity) return Fail("Snapshot exceeds a commander's capacity.");
                foreach(SquadState loadedSquad in player.Squads) if(loadedSquad.FreePlaced&&loadedSquad.Slot>=0&&!player.HasRally) return Fail("A deployed army must have a war flag.");
                loaded[playerIndex]=player;
            }
            // Copies field by field into the existing CommanderState objects instead of replacing
            // them, so references to Players[i] held elsewhere remain valid.
            for(int playerIndex=0;playerIndex<MaxPlayers;playerIndex++){CommanderState player=Players[playerIndex],raw=loaded[playerIndex];player.Id=raw.Id;player.Name=raw.Name;player.IsActive=raw.IsActive;player.Gold=raw.Gold;player.Level=raw.Level;player.Xp=raw.Xp;player.Reinforcements=raw.Reinforcements;
                player.GoldRemainderUnits=raw.GoldRemainderUnits;player.FlawlessStreak=raw.FlawlessStreak;player.LastWaveIncome=raw.LastWaveIncome;player.LastWaveInterest=raw.LastWaveInterest;player.LastWaveBaseIncome=raw.LastWaveBaseIncome;player.LastWaveXp=raw.LastWaveXp;player.LastWaveOutpostGold=raw.LastWaveOutpostGold;player.LastWaveOutpostXp=raw.LastWaveOutpostXp;player.LastWaveFlawless=raw.LastWaveFlawless;player.LastWaveBountyUnits=raw.LastWaveBountyUnits;player.LastWaveRawBountyUnits=raw.LastWaveRawBountyUnits;player.HasHome=raw.HasHome;player.HomeX=raw.HomeX;player.HomeZ=raw.HomeZ;player.HasRally=raw.HasRally;player.RallyX=raw.RallyX;player.RallyZ=raw.RallyZ;player.Ready=raw.Ready;player.ShopLocked=raw.ShopLocked;player.Shop=raw.Shop;player.ShopStars=raw.ShopStars;player.ContractConsent=raw.ContractConsent;
                player.PendingContractRewards.Clear();player.PendingContractRewards.AddRange(raw.PendingContractRewards);player.Squads.Clear();player.Squads.AddRange(raw.Squads);}
            // nextId is never set below the highest loaded id plus one, so later squads cannot
            // reuse a loaded id. A null message becomes empty.
            Phase = snapshot.Phase; Wave = snapshot.Wave; FortressHealth = snapshot.FortressHealth; WonWaves = snapshot.WonWaves; LostWaves = snapshot.LostWaves; LastMessage = snapshot.LastMessage ?? string.Empty; nextId = Math.Max(snapshot.NextId, highestLoadedId+1);
            WaveEconomyCaptured=snapshot.WaveEconomyCaptured;WaveEconomyWave=snapshot.WaveEconomyWave;WaveBountyUnits=snapshot.WaveBountyUnits;WaveOutpostCount=snapshot.WaveOutpostCount;WaveOutpostGold=snapshot.WaveOutpostGold;WaveOutpostXp=snapshot.WaveOutpostXp;waveStartGold=(int[])snapshot.WaveStartGold.Clone();waveParticipants=(bool[])snapshot.WaveParticipants.Clone();
            ContractWave=snapshot.ContractWave;ContractCommitted=snapshot.ContractCommitted;ContractResolved=snapshot.ContractResolved;ContractSucceeded=snapshot.ContractSucceeded;contractParticipants=(bool[])snapshot.ContractParticipants.Clone();
            return true;
        }

        /// <summary>
        /// The gate for every planning command: a known, active commander, and the Council phase.
        /// The final || returns Fail's false with a message set.
        /// </summary>
        private bool CanPlan(int player) { if (player < 0 || player >= Players.Length) return Fail("Unknown commander."); if (!Players[player].IsActive) return Fail("This commander is not part of the active party."); return Phase == Phase.Council || Fail("Orders can only change during the War Council."); }
        /// <summary>
        /// Records why a command was refused and returns false, so a refusal reads as return
        /// Fail(...).
        /// </summary>
        private bool Fail(string message) { LastMessage = message; return false; }
        /// <summary>
        /// Each successful planning change withdraws the acting commander's ready vote, so combat
        /// never starts on a plan that changed after the vote.
        /// </summary>
        private bool Changed(CommanderState player, string message) { player.Ready = false; LastMessage = message; return true; }
        /// <summary>
        /// Stat multiplier by star: 1 at 1★, 2.4 at 2★ and 5.8 at 3★ or above.
        /// </summary>
        public static float StarScale(int star){return star>=3?5.8f:star==2?2.4f:1f;}
        private static void Increment(Dictionary<string, int> counts, string key) { counts[key] = Count(counts, key) + 1; }
        private static int Count(Dictionary<string, int> counts, string key) { int value; return counts.TryGetValue(key, out value) ? value : 0; }
        /// <summary>
        /// Adds XP and spends it on levels, and then at MaxLevel on reinforcement ranks.
        /// </summary>
        private static void AddXp(CommanderState player, int amount) {
            player.Xp+=amount;
            // Carries the surplus through several levels at once: 26 XP at level 1 pays 4, 8 and
            // 12, ending at level 4 with 2 left over.
            while(player.Level<MaxLevel && player.Xp>=XpRequirement(player.Level)){player.Xp-=XpRequirement(player.Level);player.Level++;}
            // Only at MaxLevel does leftover XP buy ranks, at the stepped ReinforcementXp prices.
            while(player.Level==MaxLevel && player.Reinforcements<MaxReinforcements && player.Xp>=ReinforcementXp(player.Reinforcements)){player.Xp-=ReinforcementXp(player.Reinforcements);player.Reinforcements++;}
            // At full rank there is nothing left to buy, so XP is held at zero, matching
            // ApplySnapshot's rule.
            if(player.Reinforcements==MaxReinforcements)player.Xp=0;
        }
        /// <summary>
        /// Draws five cards from unlocked units by the level's tier odds, then may replace card 4
        /// with a reinforcement or veteran offer. offerWave 0 means the current wave.
        /// </summary>
        private void RefreshShop(CommanderState player,int offerWave=0){
            List<int>[] byTier=new List<int>[MaxRarityTier];for(int tier=0;tier<MaxRarityTier;tier++)byTier[tier]=new List<int>();
            // A unit's Cost serves as its tier, so each pool holds only units whose MinLevel the
            // commander has reached.
            for(int i=0;i<Definitions.Length;i++){UnitDef entry=Definitions[i];if(entry.MinLevel<=player.Level)byTier[entry.Cost-1].Add(i);}
            for(int slot=0;slot<player.Shop.Length;slot++)
            {
                // Each card starts as 1★, so a veteran left over from the last draft does not
                // carry over.
                player.ShopStars[slot]=1;int roll=random.Next(100);
                for(int tier=1;tier<=MaxRarityTier;tier++)
                {
                    // Subtracts tier chances from a 0–99 roll until it goes negative. At level 4
                    // (50/35/15), a roll of 60 leaves 10 after tier 1, then -25 after tier 2, so
                    // tier 2 is chosen. Each odds row sums to 100, so some tier is always chosen.
                    roll-=GetTierChance(player.Level,tier);if(roll>=0)continue;List<int> options=byTier[tier-1];if(options.Count==0)throw new InvalidOperationException("Positive shop odds require an unlocked unit in tier "+tier+".");player.Shop[slot]=options[random.Next(options.Count)];break;
                }
            }
            // A reinforcement offer, when one is made, takes card 4 and rules out the veteran
            // roll.
            if(TryReinforcementOffer(player,offerWave>0?offerWave:Wave))return;
            int chance=VeteranOfferChance(player.Level);
            // Below level 8 the veteran comes from tier 1; at 8 and 9, 60% of veterans are tier 1
            // and 40% tier 2. These are the costs CanOfferVeteran accepts.
            if(chance>0 && random.Next(100)<chance){int tier=player.Level<8||random.Next(100)<60?0:1;
                List<int> options=byTier[tier];player.Shop[4]=options[random.Next(options.Count)];player.ShopStars[4]=2;}
        }
        /// <summary>
        /// May put a copy of a unit the commander already owns on card 4, so that collecting toward
        /// a fusion is easier.
        /// </summary>
        private bool TryReinforcementOffer(CommanderState player,int offerWave)
        {
            // A random number is drawn even when the chance is 0, so the sequence of draws is the
            // same no matter which wave it is.
            if(random.Next(100)>=ReinforcementOfferChance(offerWave))return false;
            int fallbackUnitIndex=-1,highestRank=0,ties=0;bool offerIsVeteran=false;
            for(int unitIndex=0;unitIndex<Definitions.Length;unitIndex++) {
                if(Definitions[unitIndex].Cost>2||Definitions[unitIndex].MinLevel>player.Level)continue;
                int tierOneSurvivors=0,veteranSurvivors=0;
                foreach(SquadState survivor in player.Squads) {if((int)survivor.Kind!=unitIndex)continue;if(survivor.Star==1)tierOneSurvivors++;else if(survivor.Star==2)veteranSurvivors++;}
                // Weights owned copies by fusion progress: a 2★ counts as three 1★, and 3★ copies
                // are ignored. Two 1★ and one 2★ give a rank of 5.
                int combinedRank=tierOneSurvivors+veteranSurvivors*3;
                if(combinedRank==0|| combinedRank<highestRank)continue;
                if(combinedRank>highestRank)
                {
                    highestRank=combinedRank;ties=0;
                }
                // Reservoir sampling among tied top ranks: the n-th tied unit replaces the choice
                // with chance 1/n, so each tied unit ends up with an equal chance.
                if(random.Next(++ties)!=0)continue;
                // The offer is 2★ only from wave 5 on, and only when the chosen unit already has a
                // 2★ copy.
                fallbackUnitIndex=unitIndex;offerIsVeteran=offerWave>=5&&veteranSurvivors>0;
            }
            if(fallbackUnitIndex<0)return false;
            player.Shop[4]=fallbackUnitIndex;player.ShopStars[4]=offerIsVeteran?2:1;
            return true;
        }
        /// <summary>
        /// Merges every set of three same-kind, same-star squads into one squad a star higher, and
        /// returns how many merges happened.
        /// </summary>
        private static int Fuse(List<SquadState> squads)
        {
            int fusions=0;
            // 1★ is processed before 2★, so nine 1★ copies can become three 2★ and then one 3★ in
            // a single call.
            for(int tier=1;tier<3;tier++)
            {
                for(int unitIndex=0;unitIndex<Definitions.Length;unitIndex++)
                {
                    List<SquadState> copies=new List<SquadState>(); foreach(SquadState squad in squads) if(squad.Star==tier && (int)squad.Kind==unitIndex) copies.Add(squad);
                    copies.Sort(new Comparison<SquadState>(delegate(SquadState lhs,SquadState rhs)
                    {
                        // The surviving copy is chosen by where it stands: deployed first, then
                        // staging, then bench, with the lowest id breaking ties. A fused squad
                        // therefore keeps its field position when it has one.
                        int lhsOrder = lhs.Slot >= 0 ? 0 : lhs.Slot == -2 ? 1 : 2; int rhsOrder = rhs.Slot >= 0 ? 0 : rhs.Slot == -2 ? 1 : 2;
                        int order = lhsOrder.CompareTo(rhsOrder); return order == 0 ? lhs.Id.CompareTo(rhs.Id) : order;
                    }));
                    while(copies.Count>=3)
                    {
                        // The first copy is promoted in place and keeps its id, slot and priority;
                        // the other two leave the list.
                        copies[0].Star++;
                        squads.Remove(copies[1]);squads.Remove(copies[2]);
                        copies.RemoveRange(0,3);fusions++;
                    }
                }
            }
            return fusions;
        }

        /// <summary>
        /// The index of each entry must equal its UnitKind value, since the code indexes this table
        /// by (int)kind.
        /// </summary>
        public static readonly UnitDef[] Definitions = new UnitDef[] {
            new UnitDef(UnitKind.ShieldInfantry, "Vanguards", "Crown", "Vanguard", 1, 1, 280f, 16f, 1.65f, 0.95f, 3.6f, 4.2f, 0f, "Heavy shields reduce direct melee damage by 30%, before trait protection. Begin each wave with half mana to raise Shieldwall sooner.", "Front line", false, true, 0f, 0f, false),
            new UnitDef(UnitKind.Ranger, "Rangers", "Woodland", "Marksmen", 1, 1, 105f, 21f, 10.5f, 1.1f, 0f, 0f, 0f, "Long-range bow volleys strike ground and air targets and bypass some armor.", "Flexible marksmen", true, false, 0.65f, 0f, false),
            new UnitDef(UnitKind.BombardCannon, "Bombard Cannon", "Dwarven", "Artillery", 3, 4, 230f, 70f, 13f, 2.6f, 0f, 0f, 2.6f, "Heavy cannonballs punch through ordinary armor and Phalanx shields, breaking hardened ground targets within enemy clusters.", "Armor-busting cannon", false, false, 1f, 0f, true),
            new UnitDef(UnitKind.FrostMage, "Frost Mages", "Woodland", "Arcanist", 2, 2, 105f, 22f, 10.5f, 1.4f, 0f, 0f, 1.5f, "An ice shard shatters into up to three nearby ground or air targets for 45% attack damage, slowing each by 25% for 1.4 seconds.", "Early shatter control", true, false, 0f, 0f, false),
            new UnitDef(UnitKind.DwarfEngineer, "Dwarf Engineers", "Dwarven", "Marksmen", 2, 2, 150f, 24f, 10.5f, 1.3f, 0f, 0f, 0f, "Rivet fire weakens armor. Toolkits shield and overclock nearby allies, visibly reinforcing the battle line.", "Reinforcement and overclock", true, false, 0.45f, 0f, false),
            new UnitDef(UnitKind.Paladin, "Paladins", "Crown", "Vanguard", 3, 4, 420f, 38f, 1.9f, 1.35f, 3.8f, 4.8f, 1.1f, "Protective infantry heals nearby allies and raises temporary barriers. Pair its staying power with damage-focused squads.", "Infantry healer and protector", false, true, 0f, 0f, false),
            new UnitDef(UnitKind.Arbalest, "Arbalests", "Crown", "Marksmen", 2, 2, 145f, 38f, 10.5f, 1.3f, 0f, 0f, 0f, "Heavy bolts bypass most armor. Pick Strongest to focus armored threats.", "Heavy armor counter", true, false, 0.8f, 0f, false),
            new UnitDef(UnitKind.Alchemist, "Alchemists", "Dwarven", "Arcanist", 2, 2, 120f, 18f, 7.8f, 1.2f, 0f, 0f, 1.5f, "Corrosive flasks suppress enemy healing, countering regenerating packs.", "Healing suppression", true, false, 0.15f, 0.85f, false),
            new UnitDef(UnitKind.MortarBattery, "Mortar Batteries", "Dwarven", "Artillery", 3, 4, 220f, 80f, 15.5f, 3.1f, 0f, 0f, 2.7f, "Three tubes lob shells through armor and Phalanx shields in a staggered line. Total volley damage is shared across all three impacts. Both direct hits and blasts bypass nearby shield cover.", "Area denial battery", false, false, 1f, 0f, true),
            new UnitDef(UnitKind.WindrunnerSentinel, "Windrunner Sentinels", "Woodland", "Marksmen", 3, 4, 190f, 34f, 13.5f, 0.55f, 0f, 0f, 0f, "Rapid anti-air volleys charge a spreading torrent of arrows for ground and aerial crowds.", "Arrowstorm marksmen", true, false, 0.25f, 0f, false),
            new UnitDef(UnitKind.Geomancer, "Geomancers", "Stonebound", "Arcanist", 4, 5, 210f, 56f, 9.5f, 1.9f, 0f, 0f, 2.8f, "Crushing earth bursts disrupt heavy ground formations.", "Ground control", false, false, 0.35f, 0.25f, true),
            new UnitDef(UnitKind.WyrmBane, "Wyrm Bane", "Crown", "Marksmen", 4, 5, 175f, 100f, 15f, 2.1f, 0f, 0f, 0f, "Slow heavy bolts pierce armor and deal double damage to armored or colossal ground and air targets. Dragonfall exposes a weakpoint for the whole team.", "Titan hunter and weakpoint focus", true, false, 0.9f, 0f, false),
            new UnitDef(UnitKind.AetherColossus, "Aether Colossi", "Stonebound", "Artillery", 5, 7, 620f, 150f, 10.8f, 2.3f, 0f, 0f, 3.5f, "A rare arcane siege engine whose heavy blasts strike ground and air clusters.", "Mythic siege", true, false, 0.55f, 0f, true),
            new UnitDef(UnitKind.SunTemplar, "Sun Templars", "Crown", "Ravager", 4, 5, 360f, 72f, 2f, 1.05f, 4.1f, 5.3f, 1.6f, "Radiant greatblades cleave ground formations behind a protecting shield wall.", "Elite melee damage", false, true, 0.25f, 0f, false),
            new UnitDef(UnitKind.Sapper, "Sappers", "Dwarven", "Artillery", 1, 1, 90f, 25f, 5.7f, 2.2f, 0f, 0f, 1.8f, "Bombs punish ground clusters, with less damage at blast edges. Raised shield canopies resist bombardment. Overlapping mines from this squad use the strongest blast.", "Light demolition", false, false, 0.25f, 0f, false),
            new UnitDef(UnitKind.Oathblade, "Oathkeepers", "Crown", "Ravager", 1, 1, 195f, 36f, 1.8f, 0.8f, 4.3f, 5.2f, 1.15f, "Affordable sword fighters pursue ground enemies and cleave clustered foes. Shield them with Vanguards.", "Early melee damage", false, true, 0.15f, 0f, false),
            new UnitDef(UnitKind.DawnKnight, "Dawn Knights", "Crown", "Ravager", 4, 5, 720f, 62f, 2.2f, 1.15f, 5.6f, 6f, 0f, "Heavy holy armor reduces direct melee hits by 15%. Heals nearby allies and sustains itself with an empowered life-restoring blade.", "Sustaining holy cavalry", false, true, 0.35f, 0f, false),
            new UnitDef(UnitKind.Pikeman, "Vale Pikemen", "Crown", "Vanguard", 3, 4, 440f, 58f, 2.8f, 1.2f, 3.9f, 5.5f, 0f, "Mid-tier infantry with long pikes, piercing thrusts and extra damage against large enemies and cavalry.", "Anti-monster infantry", false, true, 0.3f, 0f, false),
            new UnitDef(UnitKind.BattleCleric, "Battle Clerics", "Crown", "Support", 2, 2, 165f, 30f, 11f, 1.4f, 3.8f, 0f, 0f, "Active healers reinforce injured troops and help fallen formations rally during safe lulls. Protect them from flanking enemies.", "Healing and recovery", false, false, 0f, 0f, false),
            new UnitDef(UnitKind.ScoutBrigade, "Scout Brigade", "Crown", "Ravager", 3, 4, 340f, 40f, 2.2f, 1.2f, 5.5f, 30f, 0f, "Mounted scouts patrol a wide area. Three high-damage ground/air rifle shots give way to ground-only sword fighting while reloading.", "Mounted rifle and blade", true, true, 0.25f, 0f, false),
            new UnitDef(UnitKind.DwarfGyrocopter, "Dwarven Gyrocopter", "Dwarven", "Artillery", 4, 5, 280f, 40f, 13.5f, 0.8f, 11f, 32f, 0f, "A roaming gunship that strafes ground and air targets, then circles for another pass. Its bombing run pressures ground formations.", "Mobile aerial artillery", true, false, 0.3f, 0f, false),
            new UnitDef(UnitKind.IronrootAncient, "Ironroot Ancient", "Woodland", "Vanguard", 5, 7, 1000f, 90f, 2.5f, 1.7f, 4f, 8f, 1.5f, "A living bastion with immense health. Heavy branch swings strike a ground target and cleave up to two nearby foes for half damage. Roots and temporary barriers hold a forward line.", "Legendary frontline protector", false, true, 0f, 0f, false),
            new UnitDef(UnitKind.TempestArchon, "Tempest Archon", "Stonebound", "Arcanist", 5, 7, 280f, 70f, 12f, 1.5f, 0f, 0f, 0f, "A fragile legendary stormcaster. Lightning chains through up to three distinct ground or air targets within 4.5 metres of each other, dealing 100%, 60% and 36% attack damage.", "Legendary chain-lightning caster", true, false, 0f, 0f, false)
        };
        /// <summary>
        /// One row per commander level (1–9) and one column per tier (1–5), in percent. Every row
        /// sums to 100, which RefreshShop relies on.
        /// </summary>
        private static readonly int[][] ShopOdds = new int[][] {
            new int[] { 100, 0, 0, 0, 0 },
            new int[] { 80, 20, 0, 0, 0 },
            new int[] { 70, 30, 0, 0, 0 },
            new int[] { 50, 35, 15, 0, 0 },
            new int[] { 30, 38, 30, 2, 0 },
            new int[] { 20, 35, 33, 12, 0 },
            new int[] { 15, 25, 35, 22, 3 },
            new int[] { 10, 18, 32, 32, 8 },
            new int[] { 6, 12, 25, 40, 17 }
        };
    }
}
