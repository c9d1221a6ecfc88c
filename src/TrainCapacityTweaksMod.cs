/*
 * Rewrites train-related prototype data while prototypes are registered, using values from the
 * mod's JSON config: wagon and station module capacities, station transfer rates, locomotive
 * speed, power and tractive effort, rolling resistance, air drag and track speed limits.
 * RegisterPrototypes reads four on/off flags and calls the matching Modify methods in a fixed
 * order. InitializeFieldInfos runs first and caches reflection handles in static fields that every
 * Modify method reads, so it must come before any of them. Values are written through reflection
 * because the targets are non-public fields, read-only auto-property fields or static values. A
 * missing handle skips that edit, and a failure on one prototype is logged and the loop goes on.
 */
using System;
using System.Reflection;
using Mafi;
using Mafi.Base;
using Mafi.Base.Prototypes;
using Mafi.Base.Prototypes.Trains;
using Mafi.Collections;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Trains;

namespace TrainCapacityTweaks {

    public sealed class TrainCapacityTweaksMod : DataOnlyMod {

        /// <summary>
        /// Set once InitializeFieldInfos finishes, so the reflection lookups happen only once per
        /// process even if prototypes are registered again.
        /// </summary>
        private static bool s_fieldsInitialized;
        /// <summary>
        /// Cached reflection handles. Any of them can stay null when the named member is not found,
        /// and each caller checks for null before using it.
        /// </summary>
        private static FieldInfo s_cargoWagonBaseCapacityField;
        private static FieldInfo s_cargoWagonCapacityBackingField;
        private static FieldInfo s_cargoWagonSubCarCapacityBackingField;
        private static FieldInfo s_stationModuleCapacityField;
        private static FieldInfo s_stationModuleTransferPeriodField;
        private static FieldInfo s_stationModuleTransferQuantityField;
        private static FieldInfo s_stationModuleThroughputPerTickField;
        private static FieldInfo s_trainCarMaxSpeedField;
        private static FieldInfo s_trainCarRollingResistanceField;
        private static FieldInfo s_trainCarDragStandaloneField;
        private static FieldInfo s_trainCarDragInlineField;
        private static FieldInfo s_trainCarFrontalAreaField;
        private static FieldInfo s_trainCarLengthDragField;
        private static FieldInfo s_locomotiveEnginePowerField;
        private static FieldInfo s_locomotiveTractiveEffortField;
        private static FieldInfo s_electricLocomotivePowerRequiredField;
        private static FieldInfo s_trackMaxSpeedField;
        private static FieldInfo s_trainStaticDataAirDragFunField;
        private static FieldInfo s_trainMaxSpeedField;
        /// <summary>
        /// True only when the electric locomotive type could be resolved by its assembly-qualified
        /// name. The electric power step in ModifyTrainSpeed is skipped without it.
        /// </summary>
        private static bool s_trainsDlcAvailable;
        private static Type s_electricLocomotiveType;

        /// <summary>
        /// Translations load during construction, before RegisterPrototypes. A failure there is
        /// only logged, so the mod still loads.
        /// </summary>
        public TrainCapacityTweaksMod(ModManifest manifest) : base(manifest) {
            LoadTranslations();
        }

        public override void EarlyInit(DependencyResolver resolver) { }

        private void LoadTranslations() {
            try {
                ModTranslation.Initialize(Manifest.RootDirectoryPath);
            } catch (Exception ex) {
                Log.Warning($"[TrainCapacityTweaks] Failed to load translations: {ex.Message}");
            }
        }

        /// <summary>
        /// The config is loaded and the data type registered before any prototype is edited. The
        /// whole body sits in one try, so an exception that escapes a Modify method is logged as an
        /// error and every later step is skipped.
        /// </summary>
        public override void RegisterPrototypes(ProtoRegistrator registrator) {
            try {
                TrainCapacityTweaksConfig.Load(JsonConfig);
                registrator.RegisterData<TrainCapacityTweaksData>();
                InitializeFieldInfos();

                // Each flag defaults to true when its key is missing. modify_train_speed controls
                // both the locomotive edits and the physics edits.
                bool enableWagonCapacities = JsonConfig.GetBool("modify_wagon_capacities", true);
                bool enableStationCapacities = JsonConfig.GetBool("modify_station_capacities", true);
                bool enableStationThroughput = JsonConfig.GetBool("modify_station_throughput", true);
                bool enableTrainSpeed = JsonConfig.GetBool("modify_train_speed", true);

                if (enableWagonCapacities) {
                    ModifyWagonCapacities(registrator);
                }
                if (enableStationCapacities) {
                    ModifyStationCapacities(registrator);
                }
                if (enableStationThroughput) {
                    ModifyStationThroughput(registrator);
                }
                if (enableTrainSpeed) {
                    ModifyTrainSpeed(registrator);
                    ModifyTrainPhysics(registrator);
                }
            } catch (Exception ex) {
                Log.Error($"[TrainCapacityTweaks] RegisterPrototypes failed: {ex}");
            }
        }

        /// <summary>
        /// Every lookup below either finds the member or leaves null. Nothing here throws for a
        /// missing member.
        /// </summary>
        private static void InitializeFieldInfos() {
            if (s_fieldsInitialized) return;

            Type cargoWagonProtoType = typeof(CargoWagonProto);
            s_cargoWagonBaseCapacityField = cargoWagonProtoType.GetField("m_baseCapacity",
                BindingFlags.Instance | BindingFlags.NonPublic);
            // Capacity and SubCarCapacity are written through their hidden fields so that both the
            // total and the per-sub-car value change together in ModifyWagonCapacities.
            s_cargoWagonCapacityBackingField = FindBackingField(cargoWagonProtoType, "Capacity");
            s_cargoWagonSubCarCapacityBackingField = FindBackingField(cargoWagonProtoType, "SubCarCapacity");

            Type stationModuleType = typeof(TrainStationModuleProto);
            s_stationModuleCapacityField = stationModuleType.GetField("Capacity",
                BindingFlags.Instance | BindingFlags.Public);
            s_stationModuleTransferPeriodField = stationModuleType.GetField("TransferPeriod",
                BindingFlags.Instance | BindingFlags.Public);
            s_stationModuleTransferQuantityField = stationModuleType.GetField("TransferQuantity",
                BindingFlags.Instance | BindingFlags.Public);
            // The hidden-field lookup is tried first. If it gives null, a field named
            // ThroughputPerTick is looked up directly, either public or non-public.
            s_stationModuleThroughputPerTickField = FindBackingField(stationModuleType, "ThroughputPerTick") ??
                stationModuleType.GetField("ThroughputPerTick",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

            Type trainCarProtoType = typeof(TrainCarBaseProto);
            s_trainCarMaxSpeedField = trainCarProtoType.GetField("MaxSpeed", BindingFlags.Instance | BindingFlags.Public);
            s_trainCarRollingResistanceField = trainCarProtoType.GetField("RollingResistanceCoefficientTimesThousand",
                BindingFlags.Instance | BindingFlags.Public);
            s_trainCarDragStandaloneField = trainCarProtoType.GetField("DragCoefficientStandalone",
                BindingFlags.Instance | BindingFlags.Public);
            s_trainCarDragInlineField = trainCarProtoType.GetField("DragCoefficientInline",
                BindingFlags.Instance | BindingFlags.Public);
            s_trainCarFrontalAreaField = trainCarProtoType.GetField("FrontalAreaM2", BindingFlags.Instance | BindingFlags.Public);
            s_trainCarLengthDragField = trainCarProtoType.GetField("LengthDragAsExtraFrontalArea",
                BindingFlags.Instance | BindingFlags.Public);

            Type locomotiveProtoType = typeof(LocomotiveProto);
            s_locomotiveEnginePowerField = locomotiveProtoType.GetField("EnginePowerKw",
                BindingFlags.Instance | BindingFlags.Public);
            s_locomotiveTractiveEffortField = locomotiveProtoType.GetField("StartingTractiveEffort",
                BindingFlags.Instance | BindingFlags.Public);

            // Check for TrainsDLC (optional dependency)
            s_electricLocomotiveType = Type.GetType("Mafi.TrainsDlc.ElectricLocomotiveProto, Mafi.TrainsDlc");
            s_trainsDlcAvailable = s_electricLocomotiveType != null;
            if (s_trainsDlcAvailable) {
                // The PowerRequired handle uses the same two-step lookup as ThroughputPerTick. The
                // log line below reports "null" when neither lookup matched.
                s_electricLocomotivePowerRequiredField = FindBackingField(s_electricLocomotiveType, "PowerRequired") ??
                    s_electricLocomotiveType.GetField("PowerRequired",
                        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                Log.Info($"[TrainCapacityTweaks] TrainsDLC detected! ElectricLocomotiveProto: {s_electricLocomotiveType.FullName}, PowerRequired field: {s_electricLocomotivePowerRequiredField?.Name ?? "null"}");
            } else {
                Log.Info("[TrainCapacityTweaks] TrainsDLC not detected. Electric locomotive features will be skipped.");
            }

            Type trackProtoType = typeof(EntityWithTrainTrackBaseProto);
            // The track speed limit is looked up on the base track proto type, and
            // ModifyTurnSpeedLimits writes it on every TrainTrackProto.
            s_trackMaxSpeedField = FindBackingField(trackProtoType, "MaxSpeedTilesPerTick");
            if (s_trackMaxSpeedField == null) {
                s_trackMaxSpeedField = trackProtoType.GetField("MaxSpeedTilesPerTick",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }

            Type trainStaticDataType = typeof(TrainStaticData);
            // A static field, so reads and writes below pass null as the target object. Changing
            // it affects every train, not a single prototype.
            s_trainStaticDataAirDragFunField = trainStaticDataType.GetField("AIR_DRAG_FUN_MULTIPLIER",
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);

            Type trainType = typeof(Train);
            // A static speed cap. ModifyTrainSpeed reads it as the ceiling for locomotive speeds
            // and may raise it.
            s_trainMaxSpeedField = trainType.GetField("MAX_SPEED",
                BindingFlags.Public | BindingFlags.Static);

            s_fieldsInitialized = true;
        }

        /// <summary>
        /// Returns the hidden field of a property, or null. Callers pass a null result on to
        /// SetPropertyByBackingField, which then tries the property setter instead.
        /// </summary>
        private static FieldInfo FindBackingField(Type type, string propertyName) {
            // The standard hidden field name of an auto-implemented property, for example
            // "<Capacity>k__BackingField" for Capacity.
            string backingFieldName = $"<{propertyName}>k__BackingField";
            FieldInfo backingField = type.GetField(backingFieldName,
                BindingFlags.Instance | BindingFlags.NonPublic);
            if (backingField != null) {
                return backingField;
            }

            // Fallback match by substring. The first non-public field whose name contains both the
            // property name and "BackingField" is taken.
            foreach (FieldInfo field in type.GetFields(
                BindingFlags.Instance | BindingFlags.NonPublic)) {
                if (field.Name.Contains(propertyName) && field.Name.Contains("BackingField")) {
                    return field;
                }
            }

            // Both outcomes of this check return null. A writable property is left for
            // SetPropertyByBackingField to use through its setter.
            PropertyInfo prop = type.GetProperty(propertyName,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (prop != null && prop.CanWrite) {
                MethodInfo setMethod = prop.GetSetMethod(true);
                if (setMethod != null) {
                    return null;
                }
            }

            return null;
        }

        /// <summary>
        /// Tries the hidden field first, then a writable property found by name on the runtime
        /// type. If neither exists it throws, and the caller's per-item catch logs it and moves on.
        /// </summary>
        private static void SetPropertyByBackingField(object obj, string propertyName, object value, FieldInfo backingField) {
            if (backingField != null) {
                backingField.SetValue(obj, value);
                return;
            }

            var prop = obj.GetType().GetProperty(propertyName,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (prop != null && prop.CanWrite) {
                prop.SetValue(obj, value);
                return;
            }

            throw new InvalidOperationException($"Cannot set property {propertyName} on {obj.GetType().Name}");
        }

        /// <summary>
        /// Each wagon gets one of two configured totals, 120 or 480 by default. A wagon's total is
        /// then split evenly across its sub-cars.
        /// </summary>
        private void ModifyWagonCapacities(ProtoRegistrator registrator) {
            int wagonT1Capacity = JsonConfig.GetInt("wagon_t1_capacity", 120);
            int wagonT2Capacity = JsonConfig.GetInt("wagon_t2_capacity", 480);

            Quantity normalCapacity = wagonT1Capacity.Quantity();
            Quantity highCapacity = wagonT2Capacity.Quantity();

            int modifiedCount = 0;
            foreach (var wagon in registrator.PrototypesDb.All<CargoWagonProto>()) {
                try {
                    Quantity currentCapacity = wagon.Capacity;
                    Quantity newCapacity = normalCapacity;

                    // The three id checks are a plain substring match on the prototype id. Any id
                    // containing "T2" or "Molten" gets the high capacity, and every other id gets
                    // the normal one.
                    bool isHighCapacity = wagon.Id.Value.Contains("T2") ||
                                          wagon.Id.Value.Contains("WagonT2") ||
                                          wagon.Id.Value.Contains("Molten");
                    if (isHighCapacity) {
                        newCapacity = highCapacity;
                    }

                    // Wagons already at the target total are left untouched. Otherwise, for
                    // example, a target of 480 on a wagon with 2 sub-cars gives each sub-car 240.
                    if (currentCapacity.Value != newCapacity.Value) {
                        int subCarCount = wagon.SubCarCount;
                        Quantity newSubCarCapacity = newCapacity / subCarCount;

                        // m_baseCapacity is written alongside the two properties when that field
                        // exists, so every stored capacity value carries the new total.
                        if (s_cargoWagonBaseCapacityField != null) {
                            s_cargoWagonBaseCapacityField.SetValue(wagon, newCapacity);
                        }

                        SetPropertyByBackingField(wagon, "Capacity", newCapacity, s_cargoWagonCapacityBackingField);
                        SetPropertyByBackingField(wagon, "SubCarCapacity", newSubCarCapacity, s_cargoWagonSubCarCapacityBackingField);

                        modifiedCount++;
                    }
                } catch (Exception ex) {
                    Log.Warning($"[TrainCapacityTweaks] Failed to modify wagon {wagon.Id}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Station capacity is changed in two places: the static T1_STATION_CAPACITY value, and the
        /// Capacity field of each station module prototype.
        /// </summary>
        private void ModifyStationCapacities(ProtoRegistrator registrator) {
            int stationModuleCapacity = JsonConfig.GetInt("station_module_capacity", 240);
            Quantity newCapacity = stationModuleCapacity.Quantity();

            try {
                Type stationsDataType = typeof(TrainStationsData);
                FieldInfo capacityField = stationsDataType.GetField("T1_STATION_CAPACITY",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);

                if (capacityField != null) {
                    // A static field, so null is passed as the target. The new value replaces
                    // whatever T1_STATION_CAPACITY held.
                    capacityField.SetValue(null, newCapacity);
                } else {
                    Log.Warning("[TrainCapacityTweaks] Could not find T1_STATION_CAPACITY static field");
                }

                if (s_stationModuleCapacityField != null) {
                    foreach (var stationModule in registrator.PrototypesDb.All<TrainStationModuleProto>()) {
                        try {
                            // Modules whose product type is NONE keep their capacity, and only
                            // modules for a real product type get the configured value.
                            if (stationModule.ProductType.Equals(ProductType.NONE)) continue;

                            Quantity currentCapacity = stationModule.Capacity;
                            if (currentCapacity.Value != newCapacity.Value) {
                                s_stationModuleCapacityField.SetValue(stationModule, newCapacity);
                            }
                        } catch (Exception ex) {
                            Log.Warning($"[TrainCapacityTweaks] Failed to modify station module {stationModule.Id}: {ex.Message}");
                        }
                    }
                } else {
                    Log.Warning("[TrainCapacityTweaks] Could not find Capacity field in TrainStationModuleProto");
                }

            } catch (Exception ex) {
                Log.Error($"[TrainCapacityTweaks] Failed to modify station capacities: {ex.Message}");
            }
        }

        /// <summary>
        /// Each product family has its own quantity and period, in ticks, read from the config.
        /// These are the values every module of that family gets.
        /// </summary>
        private void ModifyStationThroughput(ProtoRegistrator registrator) {
            int unitQuantity = JsonConfig.GetInt("station_unit_transfer_quantity", 10);
            int unitPeriod = JsonConfig.GetInt("station_unit_transfer_period", 10);

            int looseQuantity = JsonConfig.GetInt("station_loose_transfer_quantity", 1);
            int loosePeriod = JsonConfig.GetInt("station_loose_transfer_period", 1);

            int fluidQuantity = JsonConfig.GetInt("station_fluid_transfer_quantity", 1);
            int fluidPeriod = JsonConfig.GetInt("station_fluid_transfer_period", 1);

            int moltenQuantity = JsonConfig.GetInt("station_molten_transfer_quantity", 2);
            int moltenPeriod = JsonConfig.GetInt("station_molten_transfer_period", 1);

            int modifiedCount = 0;

            // Without both transfer handles nothing can be written, so the method returns before
            // touching any module.
            if (s_stationModuleTransferPeriodField == null || s_stationModuleTransferQuantityField == null) {
                Log.Warning("[TrainCapacityTweaks] Could not find TransferPeriod or TransferQuantity fields in TrainStationModuleProto");
                return;
            }

            // NONE when the molten type cannot be found. The NONE check in the molten branch below
            // then stops modules with no product type from matching it.
            var moltenProductType = GetMoltenProductType();

            foreach (var stationModule in registrator.PrototypesDb.All<TrainStationModuleProto>()) {
                try {
                    int quantity;
                    Duration period;

                    // Product types the four branches do not match are skipped by the continue, so
                    // their modules keep their original rates.
                    if (stationModule.ProductType.Equals(CountableProductProto.ProductType)) {
                        quantity = unitQuantity;
                        period = unitPeriod.Ticks();
                    } else if (stationModule.ProductType.Equals(LooseProductProto.ProductType)) {
                        quantity = looseQuantity;
                        period = loosePeriod.Ticks();
                    } else if (stationModule.ProductType.Equals(FluidProductProto.ProductType)) {
                        quantity = fluidQuantity;
                        period = fluidPeriod.Ticks();
                    } else if (!moltenProductType.Equals(ProductType.NONE) && stationModule.ProductType.Equals(moltenProductType)) {
                        quantity = moltenQuantity;
                        period = moltenPeriod.Ticks();
                    } else {
                        continue;
                    }

                    Duration currentPeriod = stationModule.TransferPeriod;
                    Quantity currentQuantity = stationModule.TransferQuantity;

                    // A module is rewritten only when its period or quantity differs from the
                    // target. Period and quantity are always written together.
                    if (currentPeriod.Ticks != period.Ticks || currentQuantity.Value != quantity) {
                        s_stationModuleTransferPeriodField.SetValue(stationModule, period);
                        s_stationModuleTransferQuantityField.SetValue(stationModule, quantity.Quantity());

                        if (s_stationModuleThroughputPerTickField != null) {
                            // Throughput per tick is quantity divided by period. With the unit
                            // defaults, 10 every 10 ticks gives 1 per tick, and the fluid
                            // defaults, 1 every tick, also give 1.
                            PartialQuantity newThroughput = quantity.Quantity().AsPartial / period.Ticks;
                            s_stationModuleThroughputPerTickField.SetValue(stationModule, newThroughput);
                        }

                        modifiedCount++;
                    }
                } catch (Exception ex) {
                    Log.Warning($"[TrainCapacityTweaks] Failed to modify {stationModule.Id}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Looks for a static ProductType field on a type resolved by name, first in the core
        /// assembly and then in the DLC assembly. Any failure along the way gives NONE.
        /// </summary>
        private static ProductType GetMoltenProductType() {
            try {
                Type moltenType = Type.GetType("Mafi.Core.Products.MoltenProductProto, Mafi.Core");
                if (moltenType == null) {
                    moltenType = Type.GetType("Mafi.Core.Products.MoltenProductProto, Mafi.TrainsDlc");
                }

                if (moltenType != null) {
                    FieldInfo typeField = moltenType.GetField("ProductType",
                        BindingFlags.Public | BindingFlags.Static);
                    if (typeField != null) {
                        return (ProductType)typeField.GetValue(null);
                    }
                }
            } catch { }

            return ProductType.NONE;
        }

        /// <summary>
        /// Multipliers are percentages, where 100 means unchanged. Locomotives and tenders each
        /// have their own speed, power and tractive values, while electric power has one shared
        /// value.
        /// </summary>
        private void ModifyTrainSpeed(ProtoRegistrator registrator) {
            int locomotiveSpeedMultiplier = JsonConfig.GetInt("locomotive_speed_multiplier", 100);
            int locomotivePowerMultiplier = JsonConfig.GetInt("locomotive_power_multiplier", 100);
            int locomotiveTractiveEffortMultiplier = JsonConfig.GetInt("locomotive_tractive_effort_multiplier", 100);
            bool protectOverflow = JsonConfig.GetBool("protect_overflow", true);
            int tenderSpeedMult = JsonConfig.GetInt("tender_speed_multiplier", 100);
            int tenderPowerMult = JsonConfig.GetInt("tender_power_multiplier", 100);
            int tenderTractiveMult = JsonConfig.GetInt("tender_tractive_multiplier", 100);
            int elecPowerMult = JsonConfig.GetInt("electric_locomotive_power_multiplier", 100);

            // With every locomotive, tender and electric multiplier at 100, nothing is written,
            // including the global speed cap.
            bool hasLocomotiveModifications = locomotiveSpeedMultiplier != 100 ||
                                               locomotivePowerMultiplier != 100 ||
                                               locomotiveTractiveEffortMultiplier != 100 ||
                                               tenderSpeedMult != 100 || tenderPowerMult != 100 || tenderTractiveMult != 100 ||
                                               elecPowerMult != 100;

            if (!hasLocomotiveModifications) {
                return;
            }

            // Percent values become fractional factors, for example 150 gives 1.5.
            Fix32 speedMult = Fix32.FromFloat(locomotiveSpeedMultiplier / 100f);
            Fix32 powerMult = Fix32.FromFloat(locomotivePowerMultiplier / 100f);
            Fix32 tractiveMult = Fix32.FromFloat(locomotiveTractiveEffortMultiplier / 100f);

            Fix32 tenderSpeedMultFix = Fix32.FromFloat(tenderSpeedMult / 100f);
            Fix32 tenderPowerMultFix = Fix32.FromFloat(tenderPowerMult / 100f);
            Fix32 tenderTractiveMultFix = Fix32.FromFloat(tenderTractiveMult / 100f);

            // 2.0 is the cap used when the static MAX_SPEED field cannot be found. Otherwise the
            // game's own value replaces it.
            RelTile1f trainMaxSpeed = new RelTile1f(Fix32.FromFloat(2.0f));
            if (s_trainMaxSpeedField != null) {
                trainMaxSpeed = (RelTile1f)s_trainMaxSpeedField.GetValue(null);
            }

            // Only the locomotive speed multiplier can raise the global cap. For example, a cap of
            // 2.0 and 150% gives 3.0. The write scales whatever value the field holds now, so
            // running this again in the same process scales it again.
            if (locomotiveSpeedMultiplier > 100 && s_trainMaxSpeedField != null) {
                Fix32 newTrainMaxSpeedValue = trainMaxSpeed.Value * speedMult;
                RelTile1f newTrainMaxSpeed = new RelTile1f(newTrainMaxSpeedValue);
                s_trainMaxSpeedField.SetValue(null, newTrainMaxSpeed);
                trainMaxSpeed = newTrainMaxSpeed;
            }

            int modifiedCount = 0;
            foreach (var loco in registrator.PrototypesDb.All<LocomotiveProto>()) {
                try {
                    // A proto counts as a tender if it is a TenderWagonProto, or if its id
                    // contains "Tender" in any letter case. It then takes the tender multipliers
                    // instead of the locomotive ones.
                    bool isTender = loco is TenderWagonProto || loco.Id.Value.Contains("Tender", StringComparison.OrdinalIgnoreCase);

                    Fix32 localSpeedMult = isTender ? tenderSpeedMultFix : speedMult;
                    int localPowerMult = isTender ? tenderPowerMult : locomotivePowerMultiplier;
                    Fix32 localTractiveMult = isTender ? tenderTractiveMultFix : tractiveMult;

                    // Each property is touched only when the multiplier chosen for this proto is
                    // not 100.
                    bool localSpeedMod = (isTender ? tenderSpeedMult : locomotiveSpeedMultiplier) != 100;
                    bool localPowerMod = (isTender ? tenderPowerMult : locomotivePowerMultiplier) != 100;
                    bool localTractiveMod = (isTender ? tenderTractiveMult : locomotiveTractiveEffortMultiplier) != 100;

                    bool anyModification = false;

                    if (localSpeedMod && s_trainCarMaxSpeedField != null) {
                        RelTile1f currentSpeed = (RelTile1f)s_trainCarMaxSpeedField.GetValue(loco);

                        // Speeds above ten times the cap, for example above 20 with a 2.0 cap, are
                        // left unchanged and logged.
                        if (currentSpeed.Value > trainMaxSpeed.Value * Fix32.FromFloat(10f)) {
                            Log.Warning($"[TrainCapacityTweaks] Skipping speed modification for {loco.Id}: " +
                                $"current speed {currentSpeed} is abnormally high (possible overflow)");
                        } else {
                            // With protect_overflow on, SafeMultiply clamps the product to the
                            // Fix32 range. The result is then limited to the cap, for example 1.2
                            // × 1.5 = 1.8 stays under 3.0. Tenders are also limited, even though
                            // their multiplier never raises the cap.
                            Fix32 newSpeedValue = protectOverflow
                                ? SafeMultiply(currentSpeed.Value, localSpeedMult)
                                : currentSpeed.Value * localSpeedMult;

                            if (newSpeedValue > trainMaxSpeed.Value) {
                                newSpeedValue = trainMaxSpeed.Value;
                            }

                            RelTile1f newSpeed = new RelTile1f(newSpeedValue);
                            s_trainCarMaxSpeedField.SetValue(loco, newSpeed);
                            anyModification = true;
                        }
                    }

                    if (localPowerMod && s_locomotiveEnginePowerField != null) {
                        MechPower currentPower = (MechPower)s_locomotiveEnginePowerField.GetValue(loco);
                        // Engine power is scaled as a percentage, so 150 gives 150% of the current
                        // power.
                        Percent powerMultPercent = localPowerMult.Percent();
                        MechPower newPower = currentPower.ScaledBy(powerMultPercent);
                        s_locomotiveEnginePowerField.SetValue(loco, newPower);
                        anyModification = true;
                    }

                    if (localTractiveMod && s_locomotiveTractiveEffortField != null) {
                        Fix32 currentTractive = (Fix32)s_locomotiveTractiveEffortField.GetValue(loco);
                        Fix32 newTractive = protectOverflow
                            ? SafeMultiply(currentTractive, localTractiveMult)
                            : currentTractive * localTractiveMult;
                        s_locomotiveTractiveEffortField.SetValue(loco, newTractive);
                        anyModification = true;
                    }

                    // The electric check uses the runtime type, so subclasses count too. It
                    // applies to tenders and locomotives alike and uses the single electric
                    // multiplier.
                    if (s_trainsDlcAvailable && s_electricLocomotivePowerRequiredField != null) {
                        bool isElectric = s_electricLocomotiveType.IsAssignableFrom(loco.GetType());
                        if (isElectric) {
                            bool elecPowerMod = elecPowerMult != 100;

                            if (elecPowerMod) {
                                Electricity currentPowerReq = (Electricity)s_electricLocomotivePowerRequiredField.GetValue(loco);
                                Percent elecPowerMultPercent = elecPowerMult.Percent();
                                Electricity newPowerReq = currentPowerReq.ScaledBy(elecPowerMultPercent);
                                s_electricLocomotivePowerRequiredField.SetValue(loco, newPowerReq);
                                anyModification = true;
                            }
                        }
                    }

                    if (anyModification) modifiedCount++;

                } catch (Exception ex) {
                    Log.Warning($"[TrainCapacityTweaks] Failed to modify locomotive {loco.Id}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Multiplies two Fix32 values and clamps the result to MaxValue or MinValue instead of
        /// multiplying past the range. Zero, one and factors strictly between 0 and 1 return early,
        /// because they cannot push a result past the range.
        /// </summary>
        private Fix32 SafeMultiply(Fix32 lhs, Fix32 rhs) {
            if (lhs == Fix32.Zero || rhs == Fix32.Zero) return Fix32.Zero;
            if (rhs == Fix32.One) return lhs;
            if (rhs < Fix32.One && rhs > Fix32.Zero) {
                return lhs * rhs;
            }

            // Each branch compares one factor against the limit divided by the other, so the check
            // itself cannot overflow. For example, a positive lhs larger than MaxValue / 3 with
            // rhs 3 returns MaxValue.
            if (lhs >= Fix32.Zero) {
                if (rhs >= Fix32.Zero) {
                    if (lhs > Fix32.MaxValue / rhs) {
                        return Fix32.MaxValue;
                    }
                } else {
                    if (rhs < Fix32.MinValue / lhs) {
                        return Fix32.MinValue;
                    }
                }
            } else {
                if (rhs >= Fix32.Zero) {
                    if (lhs < Fix32.MinValue / rhs) {
                        return Fix32.MinValue;
                    }
                } else {
                    // With both factors negative the product is positive. MaxValue / rhs is
                    // negative, and any lhs below it means the product exceeds MaxValue.
                    if (lhs < Fix32.MaxValue / rhs) {
                        return Fix32.MaxValue;
                    }
                }
            }

            return lhs * rhs;
        }

        /// <summary>
        /// Only the air drag, rolling resistance and turn speed values lead to a write. Any
        /// non-default value, 100 for multipliers and 0 for the reduction, makes hasModifications
        /// true.
        /// </summary>
        private void ModifyTrainPhysics(ProtoRegistrator registrator) {
            int airDragMultiplier = JsonConfig.GetInt("air_drag_multiplier", 100);
            int slopeDifficultyMultiplier = JsonConfig.GetInt("slope_difficulty_multiplier", 100);
            int rollingResistanceMultiplier = JsonConfig.GetInt("rolling_resistance_multiplier", 100);
            int turnSpeedPenaltyReduction = JsonConfig.GetInt("turn_speed_penalty_reduction", 0);

            bool hasModifications = airDragMultiplier != 100 ||
                                    slopeDifficultyMultiplier != 100 ||
                                    rollingResistanceMultiplier != 100 ||
                                    turnSpeedPenaltyReduction != 0;

            if (!hasModifications) {
                return;
            }

            // Air drag is scaled once, through the shared air-drag multiplier. The per-car drag
            // fields are scaled instead only when that shared field cannot be found.
            if (airDragMultiplier != 100) {
                ModifyTrainStaticDataAirDrag(airDragMultiplier);
            }

            if (rollingResistanceMultiplier != 100) {
                ModifyRollingResistance(registrator, rollingResistanceMultiplier);
            }

            // Per-car drag scaling is the fallback for when the static drag multiplier handle was
            // not found. The two paths never both run in the same call.
            if (airDragMultiplier != 100 && s_trainStaticDataAirDragFunField == null) {
                ModifyDragCoefficients(registrator, airDragMultiplier);
            }

            if (turnSpeedPenaltyReduction != 0) {
                ModifyTurnSpeedLimits(registrator, turnSpeedPenaltyReduction);
            }
        }

        /// <summary>
        /// Scales the static value through float, so 50 halves it and 200 doubles it. The write
        /// starts from whatever the field holds at the time of the call.
        /// </summary>
        private void ModifyTrainStaticDataAirDrag(int airDragMultiplier) {
            try {
                if (s_trainStaticDataAirDragFunField != null) {
                    Percent currentFun = (Percent)s_trainStaticDataAirDragFunField.GetValue(null);
                    float multiplierFloat = airDragMultiplier / 100f;
                    float currentFloat = currentFun.ToFloat();
                    Percent newFun = Percent.FromFloat(currentFloat * multiplierFloat);
                    s_trainStaticDataAirDragFunField.SetValue(null, newFun);
                } else {
                    Log.Warning("[TrainCapacityTweaks] Could not find AIR_DRAG_FUN_MULTIPLIER field");
                }
            } catch (Exception ex) {
                Log.Warning($"[TrainCapacityTweaks] Failed to modify TrainStaticData air drag: {ex.Message}");
            }
        }

        private void ModifyRollingResistance(ProtoRegistrator registrator, int multiplier) {
            // Checks its own inputs as well, so it returns at once if called with 100 or when the
            // handle is missing.
            if (multiplier == 100 || s_trainCarRollingResistanceField == null) return;

            Fix32 multFix = Fix32.FromFloat(multiplier / 100f);
            // Every TrainCarBaseProto in the database is included, not just locomotives. For
            // example, 80 multiplies each car's value by 0.8.
            foreach (var car in registrator.PrototypesDb.All<TrainCarBaseProto>()) {
                try {
                    Fix32 current = (Fix32)s_trainCarRollingResistanceField.GetValue(car);
                    Fix32 newValue = current * multFix;
                    s_trainCarRollingResistanceField.SetValue(car, newValue);
                } catch (Exception ex) {
                    Log.Warning($"[TrainCapacityTweaks] Failed to modify rolling resistance for {car.Id}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// All four drag-related fields are scaled by the same factor. Each field is handled only
        /// when its own handle exists, and those handles may be null.
        /// </summary>
        private void ModifyDragCoefficients(ProtoRegistrator registrator, int multiplier) {
            if (multiplier == 100) return;

            Fix32 multFix = Fix32.FromFloat(multiplier / 100f);
            foreach (var car in registrator.PrototypesDb.All<TrainCarBaseProto>()) {
                try {
                    if (s_trainCarDragStandaloneField != null) {
                        Fix32 current = (Fix32)s_trainCarDragStandaloneField.GetValue(car);
                        s_trainCarDragStandaloneField.SetValue(car, current * multFix);
                    }
                    if (s_trainCarDragInlineField != null) {
                        Fix32 current = (Fix32)s_trainCarDragInlineField.GetValue(car);
                        s_trainCarDragInlineField.SetValue(car, current * multFix);
                    }
                    if (s_trainCarFrontalAreaField != null) {
                        Fix32 current = (Fix32)s_trainCarFrontalAreaField.GetValue(car);
                        s_trainCarFrontalAreaField.SetValue(car, current * multFix);
                    }
                    if (s_trainCarLengthDragField != null) {
                        Fix32 current = (Fix32)s_trainCarLengthDragField.GetValue(car);
                        s_trainCarLengthDragField.SetValue(car, current * multFix);
                    }
                } catch (Exception ex) {
                    Log.Warning($"[TrainCapacityTweaks] Failed to modify drag coefficients for {car.Id}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// penaltyReduction is added to 100% to form a factor, so 25 gives 1.25 and -20 gives 0.8.
        /// </summary>
        private void ModifyTurnSpeedLimits(ProtoRegistrator registrator, int penaltyReduction) {
            if (penaltyReduction == 0 || s_trackMaxSpeedField == null) return;

            try {
                Fix32 speedFactor = Fix32.FromFloat(1.0f + (penaltyReduction / 100f));
                foreach (var track in registrator.PrototypesDb.All<TrainTrackProto>()) {
                    try {
                        // The speed is read through the public property and written through the
                        // cached handle, since the property may have no setter.
                        RelTile1f currentSpeed = track.MaxSpeedTilesPerTick;

                        // Tracks whose current limit is above 100 are skipped and logged. Tracks
                        // that are scaled are capped at 50.
                        if (currentSpeed.Value > Fix32.FromFloat(100f)) {
                            Log.Warning($"[TrainCapacityTweaks] Skipping turn speed modification for {track.Id}: " +
                                $"current speed {currentSpeed} is abnormally high (possible overflow)");
                            continue;
                        }

                        // For example, a limit of 0.8 with factor 1.25 becomes 1.0, well under the
                        // 50 cap.
                        Fix32 newSpeedValue = currentSpeed.Value * speedFactor;

                        if (newSpeedValue > Fix32.FromFloat(50f)) {
                            newSpeedValue = Fix32.FromFloat(50f);
                        }

                        RelTile1f newSpeed = new RelTile1f(newSpeedValue);
                        s_trackMaxSpeedField.SetValue(track, newSpeed);
                    } catch (Exception ex) {
                        Log.Warning($"[TrainCapacityTweaks] Failed to modify turn speed for {track.Id}: {ex.Message}");
                    }
                }
            } catch (Exception ex) {
                Log.Warning($"[TrainCapacityTweaks] Failed to modify turn speed limits: {ex.Message}");
            }
        }

        /// <summary>
        /// Leaves the stored config as it is. Keys missing from it fall back to the defaults given
        /// in each GetInt and GetBool call.
        /// </summary>
        public override void MigrateJsonConfig(VersionSlim fromVersion, Dict<string, object> json) { }
    }
}
