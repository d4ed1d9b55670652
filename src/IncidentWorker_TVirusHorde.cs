/*
 * Spawns a horde of civilian infected at one map-edge entry cell. The budget is the map's current
 * threat points, cut to 1% once 70 or more zombie-named pawns are already on the map. Each
 * generated pawn spends roughly its kind's combat power from that budget. All pawns are generated
 * first and then placed near the entry cell, and a letter points at the first one.
 */
using Verse;
using RimWorld;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TVirus
{
    public class IncidentWorker_TVirusHorde : IncidentWorker
    {
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = (Map)parms.target;

            // Считаем зомби
            int currentZombies = 0;
            IReadOnlyList<Pawn> pawns = map.mapPawns.AllPawnsSpawned;
            for (int i = 0; i < pawns.Count; i++)
            {
                Pawn p = pawns[i];
                if (p == null || p.Dead)
                    continue;
                if (p.def.defName.ToLower().Contains("zombie"))
                    currentZombies++;
            }

            // Рассчитываем силу
            float threatPoints = StorytellerUtility.DefaultThreatPointsNow(map);
            // For example, 1000 points become 10. If that is below the kind's combatPower, no pawn
            // is generated and the incident returns false.
            if (currentZombies >= 70)
                threatPoints *= 0.01f;
            parms.points = threatPoints;

            // Фракция
            Faction faction = Find.FactionManager.FirstFactionOfDef(DefDatabase<FactionDef>.GetNamed("RE_TVirusFaction"));
            if (faction == null)
            {
                Log.Error("TVirus faction not found!");
                return false;
            }
            parms.faction = faction;

            // Точка спавна
            IntVec3 spawnCell;
            if (!RCellFinder.TryFindRandomPawnEntryCell(out spawnCell, map, CellFinder.EdgeRoadChance_Animal))
                return false;

            // Только civilian
            PawnKindDef zombieKind = DefDatabase<PawnKindDef>.GetNamed("RE_Zombie_civilian");
            if (zombieKind == null)
            {
                Log.Error("RE_Zombie_civilian not found!");
                return false;
            }

            // Спавним
            List<Pawn> zombies = new List<Pawn>();
            float threat = threatPoints;

            // Each pawn costs 85–115% of combatPower. With combatPower 50 and 1000 points, roughly
            // 17 to 23 pawns appear, and 300 is a hard cap.
            while (threat >= zombieKind.combatPower)
            {
                Pawn zombie = PawnGenerator.GeneratePawn(zombieKind, faction);
                zombies.Add(zombie);
                float cost = zombieKind.combatPower * Rand.Range(0.85f, 1.15f);
                threat -= cost;
                if (zombies.Count >= 300) break;
            }

            if (zombies.Count == 0)
            {
                Log.Warning("TVirus horde generated 0 pawns.");
                return false;
            }

            // Спавн в радиусе
            for (int j = 0; j < zombies.Count; j++)
            {
                Pawn zombie = zombies[j];
                // Each pawn gets its own walkable cell within 10 cells of the entry cell, so the
                // horde arrives spread out.
                IntVec3 spawn = CellFinder.RandomClosewalkCellNear(spawnCell, map, 10);
                GenSpawn.Spawn(zombie, spawn, map);
            }

            Find.LetterStack.ReceiveLetter(
                "T-Virus Horde",
                "A wave of infected civilians is approaching your colony.",
                LetterDefOf.ThreatBig,
                zombies[0]
            );

            return true;
        }
    }
}
