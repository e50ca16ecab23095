using System;

namespace CyriBex.Farming
{
    /// <summary>First-failure refusals for planting placement and growth. Pure, no game state.</summary>
    public static class PlantFitRules
    {
        /// <summary>
        /// These limits are compared with the surface normal's Y. NotOnFloor refuses above 0.1.
        /// InCeilingOnly refuses above -0.5, so only surfaces facing well downward pass.
        /// </summary>
        public const float FloorLimit = 0.1f;
        public const float CeilingLimit = -0.5f;

        // Vegetation-mask limits: ashlands ground refuses a reading above the first,
        // other ground one below the second.
        public const float AshlandsVegetationMax = 0.1f;
        public const float VegetationMin = 0.25f;

        public const float SeedCountSeconds = 0.25f;

        /// <summary>Placement, first failure. NeedsCrosshair before anything else.</summary>
        public static PlantRefusal Place(PlaceSite s)
        {
            // Checks run in a fixed order and the first failure is the one reported. Reordering
            // them changes which message the player sees.
            if (s.NeedsCrosshair) return PlantRefusal.Unsupported;
            // Missing or covered ground only refuses when one of the ground-only flags is set.
            if (!s.HasGround && (s.GroundOnly || s.CultivatedGroundOnly || s.VegetationGroundOnly)) return PlantRefusal.NoGround;
            if (s.Covered && (s.GroundOnly || s.CultivatedGroundOnly || s.VegetationGroundOnly)) return PlantRefusal.Covered;
            if (s.CultivatedGroundOnly && !s.Cultivated) return PlantRefusal.NeedCultivated;
            if (s.VegetationGroundOnly && NeedsDirt(s.AshlandsGround, s.VegetationMask)) return PlantRefusal.NeedDirt;
            if (s.OnlyInBiome != (int)Heightmap.Biome.None && (s.Biome & s.OnlyInBiome) == 0) return PlantRefusal.WrongBiome;
            // Deep snow only counts with the player in the deep north and ground under the spot.
            if (!s.AllowedInDeepSnow && s.PlayerInDeepNorth && s.HasGround && s.SnowDepth > s.DeepSnowBuildHeight)
                return PlantRefusal.DeepSnow;
            if (s.RequireDeepSnow && (!s.PlayerInDeepNorth || !s.HasGround || s.SnowDepth <= 0f)) return PlantRefusal.NoSnow;
            if (GridFitRules.InWater(s.NoInWater, s.LiquidLevel, s.GroundY)) return PlantRefusal.InWater;
            if (GridFitRules.Tilted(s.NotOnTiltingSurface, s.NormalY)) return PlantRefusal.Tilted;
            if (s.InCeilingOnly && s.NormalY > CeilingLimit) return PlantRefusal.NotOnFloor;
            if (s.NotOnFloor && s.NormalY > FloorLimit) return PlantRefusal.NotOnFloor;
            if (GridFitRules.InteriorBlocks(s.AllowedInDungeons, s.Interior, s.InteriorOverride, s.DungeonBuildKey))
                return PlantRefusal.NotInDungeon;
            if (s.OnlyInTeleportArea && !s.InTeleportArea) return PlantRefusal.NoTeleportArea;
            if (s.NoBuildLocation) return PlantRefusal.NoBuildZone;
            if (!s.WardAccess) return PlantRefusal.PrivateZone;
            if (s.PlayerInTheWay) return PlantRefusal.BlockedByPlayer;
            if (s.BlockingPieceNear) return PlantRefusal.NeedSpace;
            // The negated comparison also refuses a distance equal to reach, or NaN.
            if (s.LimitReach && !(s.Distance < s.Reach)) return PlantRefusal.OutOfReach;
            return PlantRefusal.None;
        }

        /// <summary>Whether the vegetation mask refuses the spot: above <see cref="AshlandsVegetationMax"/>
        /// on ashlands ground, below <see cref="VegetationMin"/> elsewhere.</summary>
        public static bool NeedsDirt(bool ashlandsGround, float vegetationMask)
        {
            return ashlandsGround ? vegetationMask > AshlandsVegetationMax : vegetationMask < VegetationMin;
        }

        /// <summary>Health, first failure.</summary>
        public static PlantRefusal Health(GrowSite s)
        {
            // Without ground, biome, cultivation, heat and cold are never judged; only roof, space
            // and attach apply.
            if (s.HasGround)
            {
                if ((s.Biome & s.PlantBiome) == 0) return PlantRefusal.WitherBiome;
                if (s.NeedCultivated && !s.Cultivated) return PlantRefusal.WitherGround;
                if (!s.TolerateHeat && s.HotGround && !s.Shielded) return PlantRefusal.TooHot;
                if (!s.TolerateCold && s.ColdGround && !s.Shielded) return PlantRefusal.TooCold;
            }

            if (s.Roof) return PlantRefusal.NoSun;
            if (!s.GrowSpace) return PlantRefusal.NoGrowSpace;
            if (s.NeedsAttach && !s.HasAttach) return PlantRefusal.NoAttach;
            return PlantRefusal.None;
        }

        /// <summary>A refusal that withers a growing plant rather than blocking placement.</summary>
        public static bool Withers(PlantRefusal r)
        {
            // This relies on enum order: every value declared at or after WitherBiome withers. A
            // new placement refusal must be declared before it.
            return r >= PlantRefusal.WitherBiome;
        }

        /// <summary>What the cell reports: the place refusal if any, the health one with the
        /// guard on, a grow-space choke otherwise.</summary>
        public static PlantRefusal Cell(PlantRefusal place, PlantRefusal health, bool guardWither, bool growSpaceBlocked)
        {
            if (place != PlantRefusal.None) return place;
            // With the guard on, the health result is returned even when it is None, and
            // growSpaceBlocked is ignored.
            if (guardWither) return health;
            return growSpaceBlocked ? PlantRefusal.NoGrowSpace : PlantRefusal.None;
        }

        /// <summary>Whether a plant's grow radius must be checked: a plant with a radius that
        /// is not excused.</summary>
        public static bool NeedsGrowSpace(bool isPlant, float growRadius, bool spaceExcused)
        {
            return isPlant && growRadius > 0f && !spaceExcused;
        }

        public static string Message(PlantRefusal r)
        {
            switch (r)
            {
                case PlantRefusal.WitherBiome: return "$msg_wrongbiome";
                case PlantRefusal.WitherGround: return "$msg_needcultivated";
                case PlantRefusal.TooHot: return "$piece_plant_toohot";
                case PlantRefusal.TooCold: return "$piece_plant_toocold";
                case PlantRefusal.NoSun: return "$piece_plant_nosun";
                case PlantRefusal.NoGrowSpace: return "$msg_needspace";
                case PlantRefusal.NoAttach: return "$piece_plant_nowall";
                default: return "$msg_invalidplacement";
            }
        }

        /// <summary>
        /// Cells the budget can pay for: seeds, then stamina, then durability.
        /// <paramref name="free"/> waives the seeds. A negative <paramref name="seedSets"/>
        /// pays for nothing.
        /// </summary>
        public static int Payable(int cells, bool free, int seedSets, float stamina, float gate, float charge,
            float staminaRate, bool staminaFree, bool useDurability, float durability, float wear)
        {
            if (cells <= 0) return 0;

            var budget = cells;
            // A negative seed count clamps to zero, so the grid pays for nothing.
            if (!free && seedSets < budget) budget = seedSets < 0 ? 0 : seedSets;

            var staminaCells = StaminaCells(cells, stamina, gate, charge, staminaRate, staminaFree);
            if (staminaCells < budget) budget = staminaCells;

            if (useDurability)
            {
                // A zero, negative or NaN durability pays for nothing, even when seeds are free.
                if (!(durability > 0f)) return 0;

                if (wear > 0f)
                {
                    // Rounding up lets the last cell take durability below zero: durability 10,
                    // wear 3 gives 4 cells.
                    var wearCells = (int)Math.Ceiling(durability / wear);
                    if (wearCells < budget) budget = wearCells;
                }
            }

            return budget;
        }

        /// <summary>
        /// How many cells stamina reaches. Nothing at or below <paramref name="gate"/>; past the
        /// first cell, each further one needs stamina above gate + charge and drains
        /// charge * staminaRate. <paramref name="staminaFree"/> reaches every cell.
        /// </summary>
        public static int StaminaCells(int cells, float stamina, float gate, float charge,
            float staminaRate, bool staminaFree)
        {
            if (cells <= 0) return 0;
            if (staminaFree) return cells;
            if (!(stamina > gate)) return 0;

            // Drain is zero unless both charge and rate are positive.
            var drain = charge > 0f && staminaRate > 0f ? charge * staminaRate : 0f;
            var sim = stamina;
            // The first cell is paid as soon as stamina clears the gate. Stamina 50, gate 10,
            // charge 5, rate 2 drains 10 per cell and reaches 5 cells.
            var i = 1;
            for (; i < cells; ++i)
            {
                // With neither gate nor charge positive there is no further test, so every cell is
                // reached.
                if ((gate > 0f || charge > 0f) && !(sim > gate + charge)) break;
                sim -= drain;
            }
            return i;
        }

        /// <summary>Whether a ground downcast ended on something that is not ground.</summary>
        public static bool RayCovered(bool hit, bool hitIsGround)
        {
            return hit && !hitIsGround;
        }

        /// <summary>Whether the held seeds reach the next fitting cell: <c>fittingBefore &lt; seedCells</c>.</summary>
        public static bool SeedsReach(int fittingBefore, int seedCells)
        {
            return fittingBefore < seedCells;
        }

        /// <summary>Whether WholeOnly bars the stroke: a grid of more than one cell with room or
        /// payment missing for any of them.</summary>
        public static bool WholeGridBlocked(bool wholeOnly, int cells, int fitting, int payable)
        {
            // A single-cell grid is never barred by WholeOnly.
            return wholeOnly && cells > 1 && (fitting < cells || payable < cells);
        }
    }
}
