/*
 * Stand-in of the host game (RimWorld): factions, incidents, threat points, entry cells, pawn
 * generation, doors, the host's DefOf lookups and the wander and fight-enemy job givers, only as
 * far as TVirus and its example and tests call them.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;

namespace RimWorld;

public class FactionDef : Def
{
    public bool isPlayer;
    public bool permanentEnemy;
}

public class Faction
{
    public FactionDef def;

    public bool IsPlayer => def.isPlayer;

    /// <summary>
    /// Only the permanentEnemy flag on either def makes factions hostile here. The game instead
    /// reads the relation kind between the two factions, and goodwill can change that relation.
    /// </summary>
    public bool HostileTo(Faction other) => other != null && other != this && (def.permanentEnemy || other.def.permanentEnemy);
}

public class FactionManager
{
    public readonly List<Faction> AllFactions = DefDatabase<FactionDef>.AllDefs.Select(d => new Faction { def = d }).ToList();

    public Faction OfPlayer => AllFactions.First(f => f.IsPlayer);

    public Faction FirstFactionOfDef(FactionDef def) => AllFactions.FirstOrDefault(f => f.def == def);
}

public class IncidentParms
{
    public IIncidentTarget target;
    public float points;
    public Faction faction;
}

public class IncidentDef : Def
{
    public System.Type workerClass;
    private IncidentWorker worker;

    public IncidentWorker Worker => worker ?? (worker = (IncidentWorker)System.Activator.CreateInstance(workerClass));
}

public abstract class IncidentWorker
{
    public bool TryExecute(IncidentParms parms) => TryExecuteWorker(parms);

    protected abstract bool TryExecuteWorker(IncidentParms parms);
}

public static class StorytellerUtility
{
    /// <summary>100 points for each of the player's colonists on the map, at least 35.</summary>
    public static float DefaultThreatPointsNow(IIncidentTarget target)
    {
        // The game derives threat points from colony wealth and colonist strength, scaled by
        // storyteller and difficulty. This stub counts only spawned humanlike player pawns.
        int colonists = ((Map)target).mapPawns.AllPawnsSpawned.Count(p => p.Faction?.IsPlayer == true && p.RaceProps.Humanlike);
        return Mathf.Max(35f, 100f * colonists);
    }
}

public static class RCellFinder
{
    public static bool TryFindRandomPawnEntryCell(out IntVec3 result, Map map, float roadChance)
    {
        // roadChance is ignored, so any walkable edge cell may be chosen with equal odds. The game
        // favours road edges with that chance.
        List<IntVec3> edge = Enumerable.Range(0, map.Size)
            .SelectMany(i => new[] { new IntVec3(i, 0), new IntVec3(i, map.Size - 1), new IntVec3(0, i), new IntVec3(map.Size - 1, i) })
            .Where(map.Walkable).ToList();
        result = edge.Count == 0 ? IntVec3.Invalid : edge[Rand.Range(0, edge.Count)];
        return edge.Count > 0;
    }
}

public enum PawnGenerationContext
{
    NonPlayer
}

public class PawnGenerationRequest
{
    public PawnKindDef KindDef;
    public Faction Faction;

    public PawnGenerationRequest(PawnKindDef kind, Faction faction = null, PawnGenerationContext context = PawnGenerationContext.NonPlayer,
        int tile = -1, bool forceGenerateNewPawn = false, bool allowDead = false, bool allowDowned = false,
        bool canGeneratePawnRelations = true, bool mustBeCapableOfViolence = false, bool forceAddFreeWarmLayerIfNeeded = false)
    {
        // Only the kind and faction are kept and every other argument is dropped. The game's
        // request honours them, for example allowDead or mustBeCapableOfViolence.
        KindDef = kind;
        Faction = faction;
    }
}

public static class PawnGenerator
{
    public static Pawn GeneratePawn(PawnKindDef kindDef, Faction faction = null) => GeneratePawn(new PawnGenerationRequest(kindDef, faction));

    /// <summary>A new, healthy, unspawned pawn of the kind's race, which brings its think tree.</summary>
    public static Pawn GeneratePawn(PawnGenerationRequest request)
    {
        var pawn = (Pawn)ThingMaker.MakeThing(request.KindDef.race);
        pawn.kindDef = request.KindDef;
        pawn.Faction = request.Faction;
        return pawn;
    }
}

/// <summary>Lets its own faction's pawns through and blocks every other pawn.</summary>
public class Building_Door : Building
{
    public override bool BlocksPawn(Pawn pawn) => pawn.Faction != Faction;
}

public static class LetterDefOf
{
    public static LetterDef ThreatBig => DefDatabase<LetterDef>.GetNamed("ThreatBig");
}

public static class MentalStateDefOf
{
    public static MentalStateDef Manhunter => DefDatabase<MentalStateDef>.GetNamed("Manhunter");
    public static MentalStateDef ManhunterPermanent => DefDatabase<MentalStateDef>.GetNamed("ManhunterPermanent");
}

public static class HediffDefOf
{
    public static HediffDef Scaria => DefDatabase<HediffDef>.GetNamed("Scaria");
}

public static class JobDefOf
{
    public static JobDef AttackMelee => DefDatabase<JobDef>.GetNamed("AttackMelee");
    public static JobDef Wait => DefDatabase<JobDef>.GetNamed("Wait");
    public static JobDef Goto => DefDatabase<JobDef>.GetNamed("Goto");
}

/// <summary>Alternates a wait with a walk to a random reachable cell near the wander root.</summary>
public abstract class JobGiver_Wander : ThinkNode_JobGiver
{
    protected float wanderRadius;
    protected IntRange ticksBetweenWandersRange;
    protected LocomotionUrgency locomotionUrgency;
    protected Danger maxDanger;

    protected abstract IntVec3 GetWanderRoot(Pawn pawn);

    protected override Job TryGiveJob(Pawn pawn)
    {
        bool wait = pawn.mindState.nextMoveOrderIsWait;
        pawn.mindState.nextMoveOrderIsWait = !wait;
        if (wait)
            return JobMaker.MakeJob(JobDefOf.Wait, ticksBetweenWandersRange.RandomInRange);
        IntVec3 cell = CellFinder.RandomClosewalkCellNear(GetWanderRoot(pawn), pawn.Map, (int)wanderRadius);
        if (!pawn.CanReach(cell, PathEndMode.OnCell, maxDanger))
            return null;
        Job job = JobMaker.MakeJob(JobDefOf.Goto, cell);
        job.locomotionUrgency = locomotionUrgency;
        return job;
    }
}

/// <summary>
/// Keeps a hostile target in the pawn's mind state and gives a melee job on it. The stand-in's
/// pawns have no ranged verb, so none asks for a shooting position.
/// </summary>
public abstract class JobGiver_AIFightEnemy : ThinkNode_JobGiver
{
    protected float targetAcquireRadius;
    protected float targetKeepRadius;
    protected bool chaseTarget;
    protected bool ignoreNonCombatants;

    protected abstract IntRange ExpiryInterval_Melee { get; }
    protected abstract int TicksSinceEngageToLoseTarget { get; }
    protected abstract bool DisableAbilityVerbs { get; }

    protected abstract bool TryFindShootingPosition(Pawn pawn, out IntVec3 dest, Verb verbToUse = null);

    protected override Job TryGiveJob(Pawn pawn)
    {
        if (ShouldLoseTarget(pawn))
            pawn.mindState.enemyTarget = null;
        if (pawn.mindState.enemyTarget == null)
        {
            pawn.mindState.enemyTarget = FindAttackTarget(pawn);
            pawn.mindState.lastEngageTargetTick = Find.TickManager.TicksGame;
        }
        Thing target = pawn.mindState.enemyTarget;
        return target == null ? null : MeleeAttackJob(pawn, target);
    }

    protected virtual bool ShouldLoseTarget(Pawn pawn)
    {
        Thing target = pawn.mindState.enemyTarget;
        return target != null && (!target.Spawned || (target as Pawn)?.Downed == true
            || !pawn.Position.InHorDistOf(target.Position, targetKeepRadius)
            || Find.TickManager.TicksGame - pawn.mindState.lastEngageTargetTick > TicksSinceEngageToLoseTarget);
    }

    protected virtual Thing FindAttackTarget(Pawn pawn)
    {
        return pawn.Map.mapPawns.AllPawnsSpawned
            .Where(p => pawn.Faction != null && pawn.Faction.HostileTo(p.Faction) && pawn.Position.InHorDistOf(p.Position, targetAcquireRadius))
            .Where(p => !ignoreNonCombatants || !p.Downed && (!p.RaceProps.Animal || p.InMentalState))
            .OrderBy(p => p.Position.DistanceTo(pawn.Position)).FirstOrDefault();
    }

    protected virtual Job MeleeAttackJob(Pawn pawn, Thing enemyTarget)
    {
        Job job = JobMaker.MakeJob(JobDefOf.AttackMelee, enemyTarget);
        job.expiryInterval = ExpiryInterval_Melee.RandomInRange;
        return job;
    }
}
