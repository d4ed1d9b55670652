/*
 * Drives a melee chase on target A using the standard follow-and-attack toil. When pathing fails,
 * it swaps target A to the first building blocking a path through destroyable things, so the pawn
 * attacks that building instead.
 */
using Verse;
using Verse.AI;
using RimWorld;
using System.Collections.Generic;

namespace TVirus
{
    public class JobDriver_TyrantHunt : JobDriver
    {
        public override bool TryMakePreToilReservations(bool errorOnFailed)
        {
            return true;
        }

        protected override IEnumerable<Toil> MakeNewToils()
        {
            // The hit action rereads target A from the job rather than capturing it, so it strikes
            // whatever target A currently holds.
            Toil attack = Toils_Combat.FollowAndMeleeAttack(TargetIndex.A, () =>
            {
                Thing victim = job.GetTarget(TargetIndex.A).Thing;
                if (victim != null)
                {
                    pawn.meleeVerbs.TryMeleeAttack(victim, null, false);
                }
            });

            attack.FailOnDespawnedOrNull(TargetIndex.A);

            yield return attack;
        }

        public override void Notify_PatherFailed()
        {
            Thing blocker = FindBlockingThing();
            if (blocker != null)
            {
                job.targetA = blocker;
                job.expiryInterval = 2000;
            }
            else
            {
                base.Notify_PatherFailed();
            }
        }

        private Thing FindBlockingThing()
        {
            IntVec3 dest = job.GetTarget(TargetIndex.A).Cell;
            Map map = pawn.Map;

            // PassAllDestroyableThings lets the path cross walls and doors, and
            // FirstBlockingBuilding then reports the first building on that route. The using block
            // disposes the path once the blocker has been read.
            using (PawnPath path = map.pathFinder.FindPathNow(
                pawn.Position,
                new LocalTargetInfo(dest),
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
    }
}
