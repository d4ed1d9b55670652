/*
 * Brings a single Tyrant-class pawn of the infected faction in at a random map-edge entry cell. It
 * puts the pawn into a permanent manhunter state and sends a threat letter targeting it. It
 * returns false if the faction is missing, no entry cell is found or generation returns null.
 */
using RimWorld;
using RimWorld.Planet;
using Verse;
using Verse.AI;

namespace TVirus
{
    public class IncidentWorker_TVirusTyrant : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = (Map)parms.target;

            // Фракция
            Faction faction = Find.FactionManager.FirstFactionOfDef(
                DefDatabase<FactionDef>.GetNamed("RE_TVirusFaction"));

            if (faction == null)
            {
                Log.Error("[TVirus] Faction RE_TVirusFaction not found!");
                return false;
            }

            // Точка прихода
            IntVec3 spawnCell;
            // EdgeRoadChance_Animal weights the choice of edge cell the way animal arrivals do.
            if (!RCellFinder.TryFindRandomPawnEntryCell(
                    out spawnCell,
                    map,
                    CellFinder.EdgeRoadChance_Animal))
            {
                return false;
            }

            PawnKindDef tyrantKind =
                DefDatabase<PawnKindDef>.GetNamed("RE_Tyrant");

            // Requests a freshly generated, healthy, violence-capable pawn with no relations, so
            // the boss is never reused from existing pawns.
            PawnGenerationRequest request = new PawnGenerationRequest(
                kind: tyrantKind,
                faction: faction,
                context: PawnGenerationContext.NonPlayer,
                tile: map.Tile,
                forceGenerateNewPawn: true,
                allowDead: false,
                allowDowned: false,
                canGeneratePawnRelations: false,
                mustBeCapableOfViolence: true,
                forceAddFreeWarmLayerIfNeeded: false
            );

            Pawn tyrant = PawnGenerator.GeneratePawn(request);
            if (tyrant == null)
                return false;

            GenSpawn.Spawn(tyrant, spawnCell, map);

            // RimWorld ai
            tyrant.mindState.mentalStateHandler
                .TryStartMentalState(MentalStateDefOf.ManhunterPermanent, null, false, false, false, null, false, false, false);

            Find.LetterStack.ReceiveLetter(
                "Tyrant Detected",
                "A Tyrant-class infected has breached containment and entered the area.",
                LetterDefOf.ThreatBig,
                tyrant);

            return true;
        }
    }
}
