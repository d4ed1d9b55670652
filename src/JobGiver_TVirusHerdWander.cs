/*
 * Produces herd wandering for infected pawns, with occasional building attacks. On each call a
 * pawn may idle briefly or join a nearby shared horde target. With small odds it may instead pick
 * the nearest reachable artificial building within 10 cells and make it the shared target.
 * Otherwise it falls back to ordinary wandering around its own position. The shared target lives
 * in static fields, so it is common to every pawn using this giver and lapses 2500 ticks after
 * being chosen.
 */
using Verse;
using RimWorld;
using Verse.AI;
using System.Collections.Generic;

namespace TVirus
{
    public class JobGiver_TVirusHerdWander : JobGiver_Wander
    {
        private const float WanderRadiusZombie = 10f;
        private const float BuildingAttackChance = 0.005f;
        private const float BuildingSearchRadius = 10f;

        private static readonly IntRange WaitInterval = new IntRange(60, 140);

        /// <summary>
        /// This target is set only in TryGiveJob when a new building is chosen. It is ignored once
        /// the building is despawned, destroyed or past HordeTargetExpireTick.
        /// </summary>
        private static Thing HordeTargetBuilding = null;
        private static int HordeTargetExpireTick = 0;

        public JobGiver_TVirusHerdWander()
        {
            wanderRadius = WanderRadiusZombie;
            ticksBetweenWandersRange = new IntRange(120, 240);
            locomotionUrgency = LocomotionUrgency.Amble;
        }

        protected override Job TryGiveJob(Pawn pawn)
        {
            if (pawn == null || pawn.Map == null)
                return null;

            if (pawn.Dead || pawn.Downed)
                return null;

            // About 15% of calls end in a 60–140 tick wait, which breaks the herd's movement into
            // pauses.
            if (Rand.Value < 0.15f)
            {
                return JobMaker.MakeJob(JobDefOf.Wait, WaitInterval.RandomInRange, false);
            }

            if (HordeTargetBuilding != null &&
                HordeTargetBuilding.Spawned &&
                !HordeTargetBuilding.Destroyed &&
                Find.TickManager.TicksGame < HordeTargetExpireTick)
            {
                float dist = pawn.Position.DistanceTo(HordeTargetBuilding.Position);
                // Only pawns within 15 cells join the shared attack; farther ones go on to the
                // branches below.
                if (dist < 15f)
                {
                    // Returning null here gives no job, so a pawn already attacking or heading to
                    // the target doesn't get the job re-issued.
                    if (pawn.CurJobDef == JobDefOf.AttackMelee)
                        return null;

                    if (pawn.CurJobDef == JobDefOf.Goto && pawn.CurJob != null &&
                        pawn.CurJob.targetA.Thing == HordeTargetBuilding)
                    {
                        return null;
                    }

                    if (pawn.CanReach(HordeTargetBuilding, PathEndMode.Touch, Danger.Deadly))
                    {
                        Job orderJob = JobMaker.MakeJob(JobDefOf.AttackMelee, HordeTargetBuilding);
                        // The short 60–240 tick expiry makes joining pawns re-evaluate often.
                        orderJob.expiryInterval = Rand.Range(60, 240);
                        orderJob.attackDoorIfTargetLost = true;
                        return orderJob;
                    }
                }
            }

            // The chance is 0.5% per call, so a pawn consulted 200 times picks a new target about
            // once on average.
            if (Rand.Value < BuildingAttackChance)
            {
                Thing newTarget = FindTargetBuilding(pawn);
                if (newTarget != null)
                {
                    HordeTargetBuilding = newTarget;
                    HordeTargetExpireTick = Find.TickManager.TicksGame + 2500;

                    Job breakJob = JobMaker.MakeJob(JobDefOf.AttackMelee, newTarget);
                    breakJob.expiryInterval = Rand.Range(400, 1200);
                    breakJob.attackDoorIfTargetLost = true;

                    return breakJob;
                }
            }

            return base.TryGiveJob(pawn);
        }

        private Thing FindTargetBuilding(Pawn pawn)
        {
            Thing found = null;
            float bestDist = float.MaxValue;

            List<Thing> buildings = pawn.Map.listerThings.ThingsInGroup(ThingRequestGroup.BuildingArtificial);

            for (int i = 0; i < buildings.Count; i++)
            {
                Thing b = buildings[i];

                if (b == null || !b.Spawned || b.Destroyed)
                    continue;

                float dist = pawn.Position.DistanceTo(b.Position);
                if (dist > BuildingSearchRadius)
                    continue;

                if (!pawn.CanReach(b, PathEndMode.Touch, Danger.Deadly))
                    continue;

                if (dist < bestDist)
                {
                    found = b;
                    bestDist = dist;
                }
            }

            return found;
        }

        protected override IntVec3 GetWanderRoot(Pawn pawn)
        {
            return pawn.Position;
        }
    }
}
