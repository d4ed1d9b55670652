/*
 * Stand-in of the host game (Verse.AI): targets, jobs and their drivers and toils, think trees,
 * the job tracker, the breadth-first path finder and pather, reach, and saving through Scribe,
 * only as far as TVirus and its example and tests call them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;

namespace Verse.AI;

public enum TargetIndex
{
    A
}

public enum PathEndMode
{
    OnCell,
    Touch,
    ClosestTouch
}

public enum TraverseMode
{
    ByPawn,
    PassDoors,
    PassAllDestroyableThings
}

public enum Danger
{
    Deadly
}

public enum LocomotionUrgency
{
    Walk,
    Amble
}

public enum JobCondition
{
    Ongoing,
    Succeeded,
    Incompletable,
    InterruptForced
}

public enum ToilCompleteMode
{
    Instant,
    Never
}

public class Job
{
    public JobDef def;
    public LocalTargetInfo targetA;
    public int expiryInterval = -1;
    public bool killIncappedTarget;
    public bool attackDoorIfTargetLost;
    public int maxNumMeleeAttacks;
    public Verb verbToUse;
    public LocomotionUrgency locomotionUrgency;

    public Job(JobDef def, LocalTargetInfo targetA = default)
    {
        this.def = def;
        this.targetA = targetA;
    }

    public LocalTargetInfo GetTarget(TargetIndex ind) => targetA;
}

public static class JobMaker
{
    public static Job MakeJob(JobDef def, LocalTargetInfo targetA) => new Job(def, targetA);

    public static Job MakeJob(JobDef def, int expiryInterval, bool checkOverrideOnExpiry = false)
    {
        // checkOverrideOnExpiry is ignored here. In the game it makes the pawn ask its think tree
        // for a better job once the expiry is reached.
        return new Job(def) { expiryInterval = expiryInterval };
    }
}

public class Toil
{
    public Pawn actor;
    public Action initAction;
    public Action tickAction;
    public ToilCompleteMode defaultCompleteMode;
    public readonly List<Func<bool>> failConditions = new List<Func<bool>>();
}

public static class ToilFailConditions
{
    public static Toil FailOnDespawnedOrNull(this Toil toil, TargetIndex ind)
    {
        toil.failConditions.Add(() => toil.actor.CurJob.GetTarget(ind).Thing?.Spawned != true);
        return toil;
    }

    public static Toil FailOnDowned(this Toil toil, TargetIndex ind)
    {
        toil.failConditions.Add(() => toil.actor.CurJob.GetTarget(ind).Pawn?.Downed == true);
        return toil;
    }
}

/// <summary>Runs a job's toils in order: initAction once, tickAction every tick.</summary>
public abstract class JobDriver : IExposable
{
    public Pawn pawn;
    public Job job;
    public JobCondition endCondition;
    public int startTick;
    private List<Toil> toils;
    private int curToilIndex = -1;

    protected abstract IEnumerable<Toil> MakeNewToils();

    /// <summary>
    /// Returns true by default. In the game this method is abstract, so each driver supplies its
    /// own reservation check.
    /// </summary>
    public virtual bool TryMakePreToilReservations(bool errorOnFailed) => true;

    public virtual void ExposeData()
    {
        Scribe_Values.Look(ref curToilIndex, "curToilIndex", -1);
    }

    public virtual void Notify_PatherFailed()
    {
        EndJobWith(JobCondition.Incompletable);
    }

    public virtual bool IsContinuation(Job j) => j.def == job.def && j.targetA == job.targetA;

    public void EndJobWith(JobCondition condition)
    {
        if (endCondition != JobCondition.Ongoing)
            return;
        endCondition = condition;
        pawn.jobs.EndCurrentJob();
    }

    /// <summary>Builds the toils; a driver loaded from a save resumes its toil without its init.</summary>
    public void SetupToils()
    {
        toils = MakeNewToils().ToList();
        toils.ForEach(t => t.actor = pawn);
        if (curToilIndex < 0)
            ReadyForNextToil();
    }

    public void ReadyForNextToil()
    {
        if (++curToilIndex >= toils.Count)
        {
            EndJobWith(JobCondition.Succeeded);
            return;
        }
        Toil toil = toils[curToilIndex];
        toil.initAction?.Invoke();
        if (endCondition == JobCondition.Ongoing && toil.defaultCompleteMode == ToilCompleteMode.Instant)
            ReadyForNextToil();
    }

    public void DriverTick()
    {
        Toil toil = toils[curToilIndex];
        if (job.expiryInterval > 0 && Find.TickManager.TicksGame - startTick >= job.expiryInterval)
            EndJobWith(JobCondition.Succeeded);
        else if (toil.failConditions.Any(f => f()))
            EndJobWith(JobCondition.Incompletable);
        else
            toil.tickAction?.Invoke();
    }
}

public class JobDriver_AttackMelee : JobDriver
{
    protected override IEnumerable<Toil> MakeNewToils()
    {
        yield return Toils_Combat.FollowAndMeleeAttack(TargetIndex.A,
            () => pawn.meleeVerbs.TryMeleeAttack(job.targetA.Thing, job.verbToUse));
    }
}

public class JobDriver_Wait : JobDriver
{
    protected override IEnumerable<Toil> MakeNewToils()
    {
        yield return new Toil { defaultCompleteMode = ToilCompleteMode.Never };
    }
}

public class JobDriver_Goto : JobDriver
{
    protected override IEnumerable<Toil> MakeNewToils()
    {
        yield return new Toil
        {
            initAction = () => pawn.pather.StartPath(job.targetA, PathEndMode.OnCell),
            tickAction = () =>
            {
                if (!pawn.pather.Moving)
                    ReadyForNextToil();
            },
            defaultCompleteMode = ToilCompleteMode.Never
        };
    }
}

public static class Toils_Combat
{
    /// <summary>Follows target A and calls hitAction when next to it, until it is destroyed, or
    /// downed while the job does not kill incapacitated targets.</summary>
    public static Toil FollowAndMeleeAttack(TargetIndex ind, Action hitAction)
    {
        var toil = new Toil { defaultCompleteMode = ToilCompleteMode.Never };
        toil.tickAction = () =>
        {
            Pawn actor = toil.actor;
            Job job = actor.CurJob;
            Thing target = job.GetTarget(ind).Thing;
            if (target == null || target.Destroyed || (target as Pawn)?.Downed == true && !job.killIncappedTarget)
                actor.jobs.curDriver.EndJobWith(JobCondition.Succeeded);
            else if (actor.Position.InHorDistOf(target.Position, 1.5f))
                hitAction();
            else
                actor.pather.StartPath(target, PathEndMode.Touch);
        };
        return toil;
    }
}

/// <summary>
/// Think nodes are numbered as they are made; the def reader makes a node before its sub-nodes,
/// so a lower number stands before in the tree.
/// </summary>
public abstract class ThinkNode
{
    private static int made;
    public readonly int order = made++;
    public List<ThinkNode> subNodes = new List<ThinkNode>();

    public abstract Job TryIssueJob(Pawn pawn, out ThinkNode source);
}

public class ThinkNode_Priority : ThinkNode
{
    public override Job TryIssueJob(Pawn pawn, out ThinkNode source)
    {
        foreach (ThinkNode node in subNodes)
        {
            Job job = node.TryIssueJob(pawn, out source);
            if (job != null)
                return job;
        }
        source = null;
        return null;
    }
}

public abstract class ThinkNode_Conditional : ThinkNode_Priority
{
    protected abstract bool Satisfied(Pawn pawn);

    public override Job TryIssueJob(Pawn pawn, out ThinkNode source)
    {
        source = null;
        return Satisfied(pawn) ? base.TryIssueJob(pawn, out source) : null;
    }
}

public abstract class ThinkNode_JobGiver : ThinkNode
{
    protected abstract Job TryGiveJob(Pawn pawn);

    public override Job TryIssueJob(Pawn pawn, out ThinkNode source)
    {
        source = this;
        return TryGiveJob(pawn);
    }
}

public class Pawn_JobTracker
{
    private readonly Pawn pawn;
    public Job curJob;
    public JobDriver curDriver;
    private ThinkNode curSource;

    public Pawn_JobTracker(Pawn pawn)
    {
        this.pawn = pawn;
    }

    /// <summary>Ends the current job and starts this one, with a driver of its def or the one given.</summary>
    public void StartJob(Job newJob, ThinkNode source = null, JobDriver driver = null)
    {
        curDriver?.EndJobWith(JobCondition.InterruptForced);
        curJob = newJob;
        curSource = source;
        curDriver = driver ?? (JobDriver)Activator.CreateInstance(newJob.def.driverClass);
        curDriver.pawn = pawn;
        curDriver.job = newJob;
        curDriver.startTick = Find.TickManager.TicksGame;
        if (curDriver.TryMakePreToilReservations(false))
            curDriver.SetupToils();
        else
            curDriver.EndJobWith(JobCondition.Incompletable);
    }

    public void EndCurrentJob()
    {
        curJob = null;
        curDriver = null;
        pawn.pather.Moving = false;
    }

    /// <summary>
    /// With no job, asks the race's think tree; while a job runs, asks it every 30 ticks and lets
    /// a job from an earlier node replace the current one unless the driver continues it.
    /// </summary>
    public void JobTrackerTick()
    {
        ThinkNode root = pawn.RaceProps.thinkTreeMain?.thinkRoot;
        if (root != null && (curJob == null || Find.TickManager.TicksGame % 30 == 0))
        {
            Job job = root.TryIssueJob(pawn, out ThinkNode source);
            if (job != null && (curJob == null || curSource != null && source.order < curSource.order && !curDriver.IsContinuation(job)))
                StartJob(job, source);
        }
        curDriver?.DriverTick();
    }
}

public struct TraverseParms
{
    public Pawn pawn;
    public TraverseMode mode;

    public static TraverseParms For(Pawn pawn, Danger maxDanger, TraverseMode mode, params bool[] options)
    {
        // maxDanger and the extra options are dropped here, whereas the game's TraverseParms keeps
        // them.
        return new TraverseParms { pawn = pawn, mode = mode };
    }
}

public class PawnPath : IDisposable
{
    public List<IntVec3> nodes;
    public Map map;

    public bool Found => nodes != null;

    /// <summary>The first building on the path that would block the pawn under ByPawn.</summary>
    public Thing FirstBlockingBuilding(out IntVec3 cell, Pawn pawn)
    {
        foreach (IntVec3 c in nodes)
        {
            cell = c;
            if (map.EdificeAt(c)?.BlocksPawn(pawn) == true)
                return map.EdificeAt(c);
        }
        cell = IntVec3.Invalid;
        return null;
    }

    public void Dispose()
    {
        nodes = null;
    }
}

/// <summary>Finds a shortest path over the grid, breadth-first, moving to any of the eight neighbours.</summary>
public class PathFinder
{
    private readonly Map map;

    public PathFinder(Map map)
    {
        this.map = map;
    }

    public PawnPath FindPathNow(IntVec3 start, LocalTargetInfo dest, TraverseParms traverseParms,
        object tuning = null, PathEndMode peMode = PathEndMode.OnCell)
    {
        IntVec3 goal = dest.Cell;
        var from = new Dictionary<IntVec3, IntVec3> { [start] = start };
        var open = new Queue<IntVec3>();
        open.Enqueue(start);
        while (open.Count > 0)
        {
            IntVec3 c = open.Dequeue();
            if (Reached(c, goal, peMode))
            {
                var nodes = new List<IntVec3>();
                for (; c != start; c = from[c])
                    nodes.Insert(0, c);
                return new PawnPath { map = map, nodes = nodes };
            }
            // Diagonal steps cost the same as straight ones and may slip past wall corners. The
            // game's path finder weighs each step by its cost and forbids squeezing diagonally
            // between blocked cells.
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    var n = new IntVec3(c.x + dx, c.z + dz);
                    if (map.InBounds(n) && !from.ContainsKey(n) && CanEnter(n, traverseParms))
                    {
                        from[n] = c;
                        open.Enqueue(n);
                    }
                }
            }
        }
        return new PawnPath();
    }

    /// <summary>OnCell ends on the goal; Touch and ClosestTouch end on it or next to it.</summary>
    public static bool Reached(IntVec3 c, IntVec3 goal, PathEndMode peMode)
    {
        return c == goal || peMode != PathEndMode.OnCell && c.InHorDistOf(goal, 1.5f);
    }

    public PawnPath FindPathByPawn(Pawn pawn, LocalTargetInfo dest, PathEndMode peMode)
    {
        return FindPathNow(pawn.Position, dest, TraverseParms.For(pawn, Danger.Deadly, TraverseMode.ByPawn), null, peMode);
    }

    private bool CanEnter(IntVec3 c, TraverseParms parms)
    {
        Building b = map.EdificeAt(c);
        if (b == null || parms.mode == TraverseMode.PassAllDestroyableThings)
            return true;
        if (parms.mode == TraverseMode.PassDoors && b is Building_Door)
            return true;
        return !b.BlocksPawn(parms.pawn);
    }
}

public static class ReachabilityUtility
{
    public static bool CanReach(this Pawn pawn, LocalTargetInfo dest, PathEndMode peMode, Danger maxDanger)
    {
        // maxDanger is ignored and each call runs a full path search. The game answers
        // reachability from its region data and honours the danger limit.
        return pawn.Map.pathFinder.FindPathByPawn(pawn, dest, peMode).Found;
    }
}

/// <summary>
/// Moves the pawn one cell every few ticks along a ByPawn path; with no path it tells the job
/// driver. It paths again when the target has moved or the way is blocked.
/// </summary>
public class Pawn_PathFollower
{
    private readonly Pawn pawn;
    public bool Moving;
    public LocalTargetInfo Destination;
    private PathEndMode peMode;
    private List<IntVec3> nodes;
    private IntVec3 pathGoal;
    private int ticksToMove;

    public Pawn_PathFollower(Pawn pawn)
    {
        this.pawn = pawn;
    }

    public void StartPath(LocalTargetInfo dest, PathEndMode mode)
    {
        if (Moving && dest == Destination)
            return;
        Destination = dest;
        peMode = mode;
        Moving = true;
        TryPath();
    }

    private bool TryPath()
    {
        nodes = pawn.Map.pathFinder.FindPathByPawn(pawn, Destination, peMode).nodes;
        pathGoal = Destination.Cell;
        if (nodes != null)
            return true;
        Moving = false;
        pawn.jobs.curDriver?.Notify_PatherFailed();
        return false;
    }

    public void PatherTick()
    {
        if (!Moving)
            return;
        if (PathFinder.Reached(pawn.Position, Destination.Cell, peMode))
        {
            Moving = false;
            return;
        }
        if (--ticksToMove > 0)
            return;
        // A fixed 4 ticks per cell, or 8 when ambling, stands in for the game's move speed, which
        // depends on the pawn's stats and the terrain.
        ticksToMove = pawn.CurJob?.locomotionUrgency == LocomotionUrgency.Amble ? 8 : 4;
        if ((Destination.Cell != pathGoal || nodes.Count == 0 || pawn.Map.EdificeAt(nodes[0])?.BlocksPawn(pawn) == true) && !TryPath())
            return;
        pawn.Position = nodes[0];
        nodes.RemoveAt(0);
    }
}
