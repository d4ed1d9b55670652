/*
 * Lets an infected pawn break through toward prey it can see. It finds the nearest visible
 * non-zombie pawn and paths to it with doors treated as passable. If the first blocking building
 * on that path is a door or fills its whole cell, it gives a melee job against that building.
 * Every failure along the way yields no job.
 */
using Verse;
using RimWorld;
using Verse.AI;
using System.Linq;

namespace TVirus
{
    public class JobGiver_TVirusBreakDoors : ThinkNode_JobGiver
    {
        protected override Job TryGiveJob(Pawn pawn)
        {
            if (pawn.Map == null) return null;

            Pawn target = FindTargetPawn(pawn);
            if (target == null) return null;

            Thing blocking = FindBlockingThing(pawn, target);
            if (blocking == null) return null;

            Job job = JobMaker.MakeJob(JobDefOf.AttackMelee, blocking);
            job.attackDoorIfTargetLost = true;
            job.expiryInterval = 1000;
            return job;
        }

        private Pawn FindTargetPawn(Pawn pawn)
        {
            Pawn closest = null;
            // Pawns 999 or more cells away are never picked; otherwise line of sight is the only
            // range limit.
            float bestDist = 999f;

            foreach (Pawn p in pawn.Map.mapPawns.AllPawnsSpawned)
            {
                if (p == pawn) continue;
                if (p.Dead || !p.Spawned) continue;
                if (p.def.defName.ToLower().Contains("zombie")) continue;
                if (!GenSight.LineOfSight(pawn.Position, p.Position, pawn.Map)) continue;

                float dist = (pawn.Position - p.Position).LengthHorizontal;
                if (dist < bestDist)
                {
                    closest = p;
                    bestDist = dist;
                }
            }
            return closest;
        }

        private Thing FindBlockingThing(Pawn pawn, Pawn target)
        {
            using (PawnPath path = pawn.Map.pathFinder.FindPathNow(
                pawn.Position,
                new LocalTargetInfo(target.Position),
                TraverseParms.For(pawn, Danger.Deadly, TraverseMode.PassDoors, false, false, false)
            ))
            {
                if (!path.Found) return null;
                IntVec3 blockPos;
                Thing blocker = path.FirstBlockingBuilding(out blockPos, pawn);
                if (blocker == null) return null;
                if (blocker is Building_Door) return blocker;
                // A fill of 1 marks a building that fully blocks its cell, such as a wall.
                // Blocking buildings with lower fill get no job.
                if (blocker.def.fillPercent >= 1f) return blocker;
            }
            return null;
        }
    }
}
