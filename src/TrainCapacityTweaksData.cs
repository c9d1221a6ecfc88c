/*
 * Overwrites public static capacity and transfer-rate fields on game data types through
 * reflection, using numbers from TrainCapacityTweaksConfig. RegisterData checks three independent
 * config flags and runs one method per enabled group: wagon capacity, station capacity and station
 * throughput. Each method resolves its type by assembly-qualified name, looks up the named public
 * static fields, and sets only those it finds. Each group has its own try/catch, so one failing
 * group is logged and the later groups still run.
 */
using System;
using System.Reflection;
using Mafi;
using Mafi.Core.Mods;

namespace TrainCapacityTweaks {
    public class TrainCapacityTweaksData : IModData {
        public void RegisterData(ProtoRegistrator registrator) {
            Log.Info($"[TrainCapacityTweaks] Applying tweaks - WagonT1: {TrainCapacityTweaksConfig.WagonT1Capacity}, WagonT2: {TrainCapacityTweaksConfig.WagonT2Capacity}, Station: {TrainCapacityTweaksConfig.StationModuleCapacity}");

            // The groups always run in this order: wagons, then station capacity, then throughput.
            // A disabled flag skips its whole group, including its log lines.
            if (TrainCapacityTweaksConfig.ModifyWagonCapacities) {
                ModifyWagonCapacityConstants();
            }

            if (TrainCapacityTweaksConfig.ModifyStationCapacities) {
                ModifyStationCapacityConstants();
            }

            if (TrainCapacityTweaksConfig.ModifyStationThroughput) {
                ModifyStationThroughputConstants();
            }

            Log.Info("[TrainCapacityTweaks] Train capacity tweaks applied successfully");
        }


        private void ModifyWagonCapacityConstants() {
            try {
                // Type.GetType without throwOnError returns null when the type or its assembly
                // can't be resolved. The whole group is then skipped without any log entry.
                Type wagonDataType = Type.GetType("Mafi.Base.Prototypes.Trains.TrainWagonsData, Mafi.Base");
                if (wagonDataType != null) {
                    // GetField returns null when no public static field has that exact name. The
                    // two fields are checked separately, so a missing T1 field still lets T2 be
                    // set.
                    FieldInfo t1WagonField = wagonDataType.GetField("T1_WAGON_CAPACITY", BindingFlags.Public | BindingFlags.Static);
                    FieldInfo t2WagonField = wagonDataType.GetField("T2_WAGON_CAPACITY", BindingFlags.Public | BindingFlags.Static);

                    if (t1WagonField != null) {
                        // The null target is required because the field is static. A value whose
                        // type doesn't match the field makes SetValue throw; the catch below then
                        // also skips T2, since both share one try.
                        t1WagonField.SetValue(null, TrainCapacityTweaksConfig.WagonT1Capacity.Quantity());
                        Log.Info($"[TrainCapacityTweaks] T1 Wagon Capacity changed to {TrainCapacityTweaksConfig.WagonT1Capacity}");
                    }

                    if (t2WagonField != null) {
                        t2WagonField.SetValue(null, TrainCapacityTweaksConfig.WagonT2Capacity.Quantity());
                        Log.Info($"[TrainCapacityTweaks] T2 Wagon Capacity changed to {TrainCapacityTweaksConfig.WagonT2Capacity}");
                    }
                }
            }
            catch (Exception ex) {
                // Only the exception message is logged, not the stack trace.
                Log.Error($"[TrainCapacityTweaks] Failed to modify wagon capacities: {ex.Message}");
            }
        }

        private void ModifyStationCapacityConstants() {
            try {
                Type stationDataType = Type.GetType("Mafi.Base.Prototypes.Trains.TrainStationsData, Mafi.Base");
                if (stationDataType != null) {
                    // Only the T1 station capacity field is changed here.
                    FieldInfo stationCapacityField = stationDataType.GetField("T1_STATION_CAPACITY", BindingFlags.Public | BindingFlags.Static);

                    if (stationCapacityField != null) {
                        stationCapacityField.SetValue(null, TrainCapacityTweaksConfig.StationModuleCapacity.Quantity());
                        Log.Info($"[TrainCapacityTweaks] Station Module Capacity changed to {TrainCapacityTweaksConfig.StationModuleCapacity}");
                    }
                }
            }
            catch (Exception ex) {
                Log.Error($"[TrainCapacityTweaks] Failed to modify station capacities: {ex.Message}");
            }
        }

        private void ModifyStationThroughputConstants() {
            try {
                // The type is resolved again here, so throughput tweaks work even when station
                // capacity tweaks are turned off.
                Type stationDataType = Type.GetType("Mafi.Base.Prototypes.Trains.TrainStationsData, Mafi.Base");
                if (stationDataType != null) {
                    FieldInfo unitQtyField = stationDataType.GetField("UNIT_TRANSFER_QUANTITY", BindingFlags.Public | BindingFlags.Static);
                    FieldInfo unitPeriodField = stationDataType.GetField("UNIT_TRANSFER_PERIOD", BindingFlags.Public | BindingFlags.Static);
                    FieldInfo looseQtyField = stationDataType.GetField("LOOSE_TRANSFER_QUANTITY", BindingFlags.Public | BindingFlags.Static);
                    FieldInfo fluidQtyField = stationDataType.GetField("FLUID_TRANSFER_QUANTITY", BindingFlags.Public | BindingFlags.Static);

                    // Unlike the capacity methods, these four assignments log nothing on success.
                    if (unitQtyField != null) {
                        unitQtyField.SetValue(null, TrainCapacityTweaksConfig.StationUnitTransferQuantity.Quantity());
                    }
                    if (unitPeriodField != null) {
                        // The period goes through Ticks() instead of Quantity(), because it is a
                        // duration rather than an amount.
                        unitPeriodField.SetValue(null, TrainCapacityTweaksConfig.StationUnitTransferPeriod.Ticks());
                    }
                    if (looseQtyField != null) {
                        looseQtyField.SetValue(null, TrainCapacityTweaksConfig.StationLooseTransferQuantity.Quantity());
                    }
                    if (fluidQtyField != null) {
                        fluidQtyField.SetValue(null, TrainCapacityTweaksConfig.StationFluidTransferQuantity.Quantity());
                    }
                }
            }
            catch (Exception ex) {
                Log.Error($"[TrainCapacityTweaks] Failed to modify station throughput: {ex.Message}");
            }
        }
    }
}
