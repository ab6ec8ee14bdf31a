using System.Collections.Generic;
namespace Pritanor {
/// <summary>The battle as a BattleSnapshot: the host exports its state, a client's replica applies it.</summary>
public sealed partial class BattleSimulation {
    /// <summary>A replica shows another game's battle: its Tick runs effects only.</summary>
    public bool Replica { get => replica; set => replica = value; }

    /// <summary>
    /// The public state, for serializing at once: the arrays hold the live objects. Fallen enemies are
    /// left out to keep the message small; a replica keeps those it saw as fallen (ApplySnapshot).
    /// </summary>
    public BattleSnapshot ExportSnapshot() => new BattleSnapshot {
        Spawned = Spawned, Total = Total, Killed = Killed, SelfDestructed = SelfDestructed, Leaked = Leaked, AliveCount = AliveCount,
        PeakAlive = PeakAlive, WavePlayers = WavePlayers, WaveNumber = WaveNumber, PendingBirths = PendingBirths, WaveSpawnRate = WaveSpawnRate,
        PacketPlan = PacketPlan, CurrentPacket = CurrentPacket, InPacketBreak = InPacketBreak, NextPacketAt = NextPacketAt, Elapsed = Elapsed,
        Running = Running, BarrierBroken = map.BarrierBroken, EventMessage = EventMessage, Enemies = Enemies.FindAll(enemy => enemy.Alive).ToArray(), Defenders = Defenders.ToArray(),
        Effects = Effects.ToArray(), FrozenAreas = FrozenAreas.ToArray(), Mines = Mines.ToArray(), Areas = Areas.ToArray(),
        Outposts = Outposts.States, Contract = Contract, Exploration = Exploration.Export(), Recap = Recap };

    /// <summary>Takes a host's battle state; false, with nothing changed, when a part is missing.</summary>
    public bool ApplySnapshot(BattleSnapshot snapshot) {
        if (snapshot?.Enemies == null || snapshot.Defenders == null || snapshot.Effects == null || snapshot.FrozenAreas == null || snapshot.Mines == null
            || snapshot.Areas == null || snapshot.Outposts == null || snapshot.Outposts.Length != Outposts.States.Length) return false;
        // The host keeps a wave's fallen, whose bodies the presentation draws, but sends the living only: an enemy no longer
        // among them has fallen, and stays until a new wave or battle starts over.
        var living = new HashSet<int>(); foreach (EnemyState enemy in snapshot.Enemies) living.Add(enemy.Id);
        List<EnemyState> fallen = snapshot.WaveNumber == WaveNumber && snapshot.Elapsed >= Elapsed ? Enemies.FindAll(enemy => !living.Contains(enemy.Id)) : new List<EnemyState>();
        foreach (EnemyState enemy in fallen) enemy.Health = 0f;
        Spawned = snapshot.Spawned; Total = snapshot.Total; Killed = snapshot.Killed; SelfDestructed = snapshot.SelfDestructed; Leaked = snapshot.Leaked;
        AliveCount = snapshot.AliveCount; PeakAlive = snapshot.PeakAlive; WavePlayers = snapshot.WavePlayers; WaveNumber = snapshot.WaveNumber;
        PendingBirths = snapshot.PendingBirths; WaveSpawnRate = snapshot.WaveSpawnRate; PacketPlan = snapshot.PacketPlan; CurrentPacket = snapshot.CurrentPacket;
        InPacketBreak = snapshot.InPacketBreak; NextPacketAt = snapshot.NextPacketAt; Elapsed = snapshot.Elapsed; Running = snapshot.Running;
        EventMessage = snapshot.EventMessage; Outposts.States = snapshot.Outposts; Contract = snapshot.Contract; Recap = snapshot.Recap;
        Exploration.Apply(map, snapshot.Exploration);
        if (snapshot.BarrierBroken) map.BreakBarrier();
        Replace(Enemies, snapshot.Enemies); Enemies.AddRange(fallen); Replace(Defenders, snapshot.Defenders); Replace(Effects, snapshot.Effects);
        Replace(FrozenAreas, snapshot.FrozenAreas); Replace(Mines, snapshot.Mines); Replace(Areas, snapshot.Areas);
        return true;
    }

    static void Replace<T>(List<T> list, T[] items) { list.Clear(); list.AddRange(items); }
}
}
