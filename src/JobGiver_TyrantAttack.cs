/*
 * TryGiveJob asks FindBestTarget for the closest eligible spawned pawn, then wraps it in a hunt
 * job. Any failed step returns null, meaning no job.
 */
using Verse;
using Verse.AI;

namespace TVirus
{
    /// <summary>
    /// Assigns Hunt-Attack job for the tyrant's hunt logic.
    /// </summary>
    public class JobGiver_TyrantAttack : ThinkNode_JobGiver
    {
        protected override Job TryGiveJob(Pawn pawn)
        {
            if (pawn == null || pawn.Map == null) return null;

            Pawn target = FindBestTarget(pawn);
            if (target == null) return null;

            // If the TyrantHunt def is missing, the silent lookup returns null, so no job is given
            // rather than an error thrown.
            JobDef huntDef = DefDatabase<JobDef>.GetNamedSilentFail("TyrantHunt");
            if (huntDef == null) return null;

            Job job = new Job(huntDef, target);
            job.killIncappedTarget = true;
            job.expiryInterval = 999999;
            return job;
        }

        private Pawn FindBestTarget(Pawn pawn)
        {
            if (pawn.Map == null) return null;

            Pawn best = null;
            float bestDist = float.MaxValue;

            var pawns = pawn.Map.mapPawns.AllPawnsSpawned;
            for (int i = 0; i < pawns.Count; i++)
            {
                Pawn p = pawns[i];
                if (p == null || p == pawn) continue;
                if (p.Dead) continue;
                if (p.RaceProps == null || !p.RaceProps.Humanlike) continue;
                // Pawns of the same faction are skipped, including pairs where both have no
                // faction, since null equals null here.
                if (p.Faction == pawn.Faction) continue;
                if (p.health != null && p.health.hediffSet != null &&
                    p.health.hediffSet.HasHediff(
                        DefDatabase<HediffDef>.GetNamedSilentFail("RE_Virus"))) continue;

                float dist = (pawn.Position - p.Position).LengthHorizontal;
                // Strict less-than keeps the earlier pawn on ties: with two targets both 7 cells
                // away, the first in the spawned list stays best.
                if (dist < bestDist)
                {
                    best = p;
                    bestDist = dist;
                }
            }

            return best;
        }
    }
}
