/*
 * Keeps a per-map list of assault points, each a cell with an expiry tick. Adding a point near an
 * existing one refreshes that point's expiry instead of adding a duplicate. Each tick drops
 * expired points, and queries return the nearest live point within a distance limit.
 */
using Verse;
using System.Collections.Generic;
using System.Linq;

namespace TVirus
{
    public class ZombieAssaultPoint
    {
        public IntVec3 Position;
        public int ExpireTick;
    }

    public class MapComponent_ZombieAssault : MapComponent
    {
        public List<ZombieAssaultPoint> assaultPoints = new List<ZombieAssaultPoint>();

        public MapComponent_ZombieAssault(Map map) : base(map) { }

        public override void MapComponentTick()
        {
            // This runs every map tick, so a point survives through its ExpireTick and is removed
            // on the tick after.
            assaultPoints.RemoveAll(p => Find.TickManager.TicksGame > p.ExpireTick);
        }

        public void AddPoint(IntVec3 pos, int duration = 2500)
        {
            for (int i = 0; i < assaultPoints.Count; i++)
            {
                // An existing point closer than 5 cells absorbs the new one; only its expiry
                // moves, and its position stays.
                if ((assaultPoints[i].Position - pos).LengthHorizontal < 5f)
                {
                    assaultPoints[i].ExpireTick = Find.TickManager.TicksGame + duration;
                    return;
                }
            }
            assaultPoints.Add(new ZombieAssaultPoint
            {
                Position = pos,
                ExpireTick = Find.TickManager.TicksGame + duration
            });
        }

        public IntVec3 GetClosestPoint(IntVec3 from, float maxDist = 40f)
        {
            float bestDist = float.MaxValue;
            // IntVec3.Invalid is returned when no point lies within maxDist, so callers need to
            // check for it.
            IntVec3 best = IntVec3.Invalid;

            for (int i = 0; i < assaultPoints.Count; i++)
            {
                float dist = (assaultPoints[i].Position - from).LengthHorizontal;
                if (dist < bestDist && dist <= maxDist)
                {
                    bestDist = dist;
                    best = assaultPoints[i].Position;
                }
            }
            return best;
        }
    }
}
