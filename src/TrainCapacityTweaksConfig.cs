/*
 * Holds train wagon and station tuning values as static properties that start at built-in values
 * and are overwritten in one pass by Load from a mod JSON config. Setters are private, so only
 * Load changes them, and code reading them before Load sees the initializer values.
 */
using Mafi.Core.Mods;

namespace TrainCapacityTweaks {
    public static class TrainCapacityTweaksConfig {
        public static int WagonT1Capacity { get; private set; } = 120;
        public static int WagonT2Capacity { get; private set; } = 480;
        public static int StationModuleCapacity { get; private set; } = 240;
        /// <summary>
        /// Each station transfer setting is a quantity and period pair per cargo kind (unit, loose,
        /// fluid, molten), and both halves of a pair are loaded together.
        /// </summary>
        public static int StationUnitTransferQuantity { get; private set; } = 10;
        public static int StationUnitTransferPeriod { get; private set; } = 10;
        public static int StationLooseTransferQuantity { get; private set; } = 1;
        public static int StationLooseTransferPeriod { get; private set; } = 1;
        public static int StationFluidTransferQuantity { get; private set; } = 1;
        public static int StationFluidTransferPeriod { get; private set; } = 1;
        public static int StationMoltenTransferQuantity { get; private set; } = 2;
        public static int StationMoltenTransferPeriod { get; private set; } = 1;
        public static bool ModifyWagonCapacities { get; private set; } = true;
        public static bool ModifyStationCapacities { get; private set; } = true;
        public static bool ModifyStationThroughput { get; private set; } = true;

        /// <summary>
        /// Reads each property by its snake_case key, passing that property's initializer value as
        /// the second argument, so a changed default must be edited in both places. Values are
        /// stored as returned with no range checks, so zero or negative numbers pass through.
        /// </summary>
        public static void Load(ModJsonConfig jsonConfig) {
            WagonT1Capacity = jsonConfig.GetInt("wagon_t1_capacity", 120);
            WagonT2Capacity = jsonConfig.GetInt("wagon_t2_capacity", 480);
            StationModuleCapacity = jsonConfig.GetInt("station_module_capacity", 240);
            StationUnitTransferQuantity = jsonConfig.GetInt("station_unit_transfer_quantity", 10);
            StationUnitTransferPeriod = jsonConfig.GetInt("station_unit_transfer_period", 10);
            StationLooseTransferQuantity = jsonConfig.GetInt("station_loose_transfer_quantity", 1);
            StationLooseTransferPeriod = jsonConfig.GetInt("station_loose_transfer_period", 1);
            StationFluidTransferQuantity = jsonConfig.GetInt("station_fluid_transfer_quantity", 1);
            StationFluidTransferPeriod = jsonConfig.GetInt("station_fluid_transfer_period", 1);
            StationMoltenTransferQuantity = jsonConfig.GetInt("station_molten_transfer_quantity", 2);
            StationMoltenTransferPeriod = jsonConfig.GetInt("station_molten_transfer_period", 1);
            // The three flags are read independently of the numbers they name, so a number is
            // still loaded while its flag is false.
            ModifyWagonCapacities = jsonConfig.GetBool("modify_wagon_capacities", true);
            ModifyStationCapacities = jsonConfig.GetBool("modify_station_capacities", true);
            ModifyStationThroughput = jsonConfig.GetBool("modify_station_throughput", true);
        }
    }
}
