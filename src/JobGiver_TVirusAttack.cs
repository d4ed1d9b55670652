/*
 * Picks melee targets for an infected pawn. It keeps chasing its current melee target while that
 * target stays within the looser lose range; otherwise it scans every spawned pawn on the map and
 * takes the nearest valid one. Valid prey are humanlike pawns, or animals that are manhunting or
 * carry scaria, that belong to another faction, are not named as zombies, are within aggro range
 * and are reachable.
 */
using Verse;
using Verse.AI;
using RimWorld;
using System.Collections.Generic;
using System.Linq;

namespace TVirus
{
    public class JobGiver_TVirusAttack : ThinkNode_JobGiver
    {
        /// <summary>
        /// New prey is picked up within 30 cells. LoseRange is larger, so a target already being
        /// chased is dropped only beyond 40 cells.
        /// </summary>
        const float AggroRange = 30f;
        const float LoseRange = 40f;

        protected override Job TryGiveJob(Pawn pawn)
        {
            //Keep current target if valid
            if (pawn.CurJob != null &&
                pawn.CurJob.def == JobDefOf.AttackMelee &&
                pawn.CurJob.targetA.HasThing)
            {
                Pawn current = pawn.CurJob.targetA.Pawn;
                // Returning null gives no new job, so a still-valid chase isn't replaced by a
                // fresh target scan.
                if (current != null && IsStillValidTarget(pawn, current))
                    return null;
            }

            Pawn newTarget = BestTarget(pawn);
            if (newTarget == null)
                return null;

            // The job is reconsidered after at most 300 ticks. It lets the attacker finish off
            // downed prey and strike doors if the target is lost.
            return new Job(JobDefOf.AttackMelee, newTarget)
            {
                killIncappedTarget = true,
                attackDoorIfTargetLost = true,
                expiryInterval = 300
            };
        }

        private Pawn BestTarget(Pawn predator)
        {
            if (predator.Map == null)
                return null;

            IReadOnlyList<Pawn> pawns = predator.Map.mapPawns.AllPawnsSpawned;
            Pawn best = null;
            float bestScore = float.MinValue;

            for (int i = 0; i < pawns.Count; i++)
            {
                Pawn target = pawns[i];
                if (target == null || target == predator)
                    continue;

                if (!IsValidTarget(predator, target))
                    continue;

                float score = GetScore(predator, target);

                // The highest score wins. Because the score is negative distance, a pawn 3 cells
                // away (score -3) beats one 10 cells away (score -10).
                if (best == null || score > bestScore)
                {
                    best = target;
                    bestScore = score;
                }
            }

            return best;
        }

        private bool IsValidTarget(Pawn predator, Pawn prey)
        {
            if (prey == null)
                return false;

            if (prey.Destroyed || !prey.Spawned)
                return false;

            if (prey.Dead)
                return false;

            if (prey == predator)
                return false;

            // Any pawn whose def name contains zombie, in any letter case, is skipped, so infected
            // never pick each other.
            if (prey.def.defName.ToLower().Contains("zombie"))
                return false;

            float dist = (predator.Position - prey.Position).LengthHorizontal;
            if (dist > AggroRange)
                return false;

            if (prey.Faction == predator.Faction)
                return false;

            bool humanlike = prey.RaceProps.Humanlike;
            bool animal = prey.RaceProps.Animal;

            bool manhunter = prey.InMentalState &&
                             prey.MentalStateDef == MentalStateDefOf.Manhunter;

            bool scaria = prey.health?.hediffSet?.HasHediff(HediffDefOf.Scaria) ?? false;

            bool animalTurnedManhunter = animal && (manhunter || scaria);

            if (!humanlike && !animalTurnedManhunter)
                return false;

            if (!predator.CanReach(prey, PathEndMode.ClosestTouch, Danger.Deadly))
                return false;

            return true;
        }

        private bool IsStillValidTarget(Pawn predator, Pawn prey)
        {
            if (prey == null || prey.Destroyed || prey.Dead)
                return false;

            float dist = (predator.Position - prey.Position).LengthHorizontal;
            return dist <= LoseRange;
        }

        private float GetScore(Pawn predator, Pawn prey)
        {
            float dist = (predator.Position - prey.Position).LengthHorizontal;
            return -dist;
        }
    }
}
