/*
 * Runs a hand-built melee chase on target A. Each tick the pawn either strikes when within reach
 * or re-paths toward the target, counting landed attacks against the job's limit. When the pather
 * fails, the target is swapped to the first building blocking a path through destroyable things;
 * if there is none, the job ends as incompletable. The hit count is saved with the game, so the
 * limit holds across loading.
 */
using Verse;
using Verse.AI;
using RimWorld;
using System.Collections.Generic;

namespace TVirus
{
    public class JobDriver_TVirusHunt : JobDriver
    {
        private int meleeHits = 0;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref meleeHits, "meleeHits", 0);
        }

        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return true;
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            Toil attack = new Toil();

            attack.initAction = delegate
            {
                StartNewTarget();
            };

            attack.tickAction = delegate
            {
                Thing victim = job.GetTarget(TargetIndex.A).Thing;
                if (victim == null)
                {
                    EndJobWith(JobCondition.Incompletable);
                    return;
                }

                // A reach of 1.9 cells covers orthogonal neighbours (distance 1) and diagonal
                // neighbours (about 1.41) but not cells two away.
                if (pawn.Position.InHorDistOf(victim.Position, 1.9f))
                {
                    if (pawn.meleeVerbs.TryMeleeAttack(victim, job.verbToUse))
                    {
                        meleeHits++;
                        // A limit of zero or less means no limit. With a limit of 3, the job
                        // succeeds on the third landed attack.
                        if (job.maxNumMeleeAttacks > 0 && meleeHits >= job.maxNumMeleeAttacks)
                        {
                            EndJobWith(JobCondition.Succeeded);
                        }
                    }
                }
                else
                {
                    pawn.pather.StartPath(victim, PathEndMode.Touch);
                }
            };

            // The toil never completes on its own; it ends only through EndJobWith or the fail
            // conditions below.
            attack.defaultCompleteMode = ToilCompleteMode.Never;
            attack.FailOnDespawnedOrNull(TargetIndex.A);
            attack.FailOnDowned(TargetIndex.A);

            yield return attack;
        }

        private void StartNewTarget()
        {
            Thing victim = job.GetTarget(TargetIndex.A).Thing;
            if (victim == null)
            {
                EndJobWith(JobCondition.Incompletable);
                return;
            }

            pawn.pather.StartPath(victim, PathEndMode.Touch);
        }

        public override void Notify_PatherFailed()
        {
            Thing blocker = FindBlockingThing();
            if (blocker != null)
            {
                // The blocker becomes target A, so the tick action attacks it and IsContinuation
                // compares against it. The 2000-tick expiry bounds how long the pawn keeps at it.
                job.targetA = blocker;
                pawn.pather.StartPath(blocker, PathEndMode.Touch);
                job.expiryInterval = 2000;
            }
            else
            {
                EndJobWith(JobCondition.Incompletable);
            }
        }

        private Thing FindBlockingThing()
        {
            if (pawn.Map == null)
                return null;

            LocalTargetInfo dest = job.GetTarget(TargetIndex.A);
            Map map = pawn.Map;

            using (PawnPath path = map.pathFinder.FindPathNow(
                pawn.Position,
                new LocalTargetInfo(dest.Cell),
                TraverseParms.For(pawn, Danger.Deadly, TraverseMode.PassAllDestroyableThings, false, false, false, true),
                null,
                PathEndMode.OnCell))
            {
                if (!path.Found)
                    return null;

                IntVec3 blockPos;
                return path.FirstBlockingBuilding(out blockPos, pawn);
            }
        }

        public override bool IsContinuation(Job j)
        {
            // A new job with the same target A counts as a continuation of this one.
            return job.GetTarget(TargetIndex.A) == j.GetTarget(TargetIndex.A);
        }
    }
}
