/*
 * xUnit tests that build small ProtosDbs from helper-made protos, run the mod on them through Run
 * with key=value settings under the zh-CN UI culture, and check the protos' fields and the static
 * train data afterwards. The protos are changed in place, so each test asserts on the same
 * instances it passed in. Static fields persist between tests, so the constructor restores them
 * before each one and parallel runs are switched off. Every test shares one temporary mod root
 * holding a zh.json translation file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Base.Prototypes.Trains;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Trains;
using Mafi.Localization;
using Mafi.TrainsDlc;
using Xunit;

// The mod and the game's data keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrainCapacityTweaks.Tests {

    public class TrainCapacityTweaksModTests {
        // ModTranslation loads once per process, so every mod here is made under zh with this root.
        private static readonly string s_modRoot = CreateModRoot();

        /// <summary>
        /// xUnit creates a new instance for each test, so this runs before every Fact and undoes
        /// static changes left by the previous run. MAX_SPEED is reset to 2 rather than the 1.5 it
        /// starts at; the speed-cap test depends on that value.
        /// </summary>
        public TrainCapacityTweaksModTests() {
            Train.MAX_SPEED = new RelTile1f(Fix(2f));
            TrainStaticData.AIR_DRAG_FUN_MULTIPLIER = 100.Percent();
            TrainWagonsData.T1_WAGON_CAPACITY = 80.Quantity();
            TrainWagonsData.T2_WAGON_CAPACITY = 320.Quantity();
            TrainStationsData.T1_STATION_CAPACITY = 160.Quantity();
            TrainStationsData.UNIT_TRANSFER_QUANTITY = 5.Quantity();
            TrainStationsData.UNIT_TRANSFER_PERIOD = 20.Ticks();
            TrainStationsData.LOOSE_TRANSFER_QUANTITY = 2.Quantity();
            TrainStationsData.FLUID_TRANSFER_QUANTITY = 2.Quantity();
        }

        [Fact]
        public void WagonsGetTheirTierCapacitySplitOverSubCars() {
            var t1 = new CargoWagonProto("CargoWagonT1", 80.Quantity(), 2);
            var t2 = new CargoWagonProto("CargoWagonT2", 320.Quantity(), 4);
            var molten = new CargoWagonProto("MoltenWagon", 240.Quantity(), 3);
            Run(Db(t1, t2, molten), "wagon_t1_capacity=100", "wagon_t2_capacity=600");
            Assert.Equal((100, 50), (t1.Capacity.Value, t1.SubCarCapacity.Value));
            Assert.Equal((600, 150), (t2.Capacity.Value, t2.SubCarCapacity.Value));
            Assert.Equal((600, 200), (molten.Capacity.Value, molten.SubCarCapacity.Value));
        }

        [Fact]
        public void StationModulesWithAProductGetTheModuleCapacity() {
            var unit = Module("StationModuleUnit", CountableProductProto.ProductType);
            var fluid = Module("StationModuleFluid", FluidProductProto.ProductType);
            Run(Db(unit, fluid), "station_module_capacity=300");
            Assert.Equal(300, TrainStationsData.T1_STATION_CAPACITY.Value);
            Assert.Equal((300, 300), (unit.Capacity.Value, fluid.Capacity.Value));
        }

        [Fact]
        public void StationModulesGetTheirKindsTransferAndThroughput() {
            var unit = Module("StationModuleUnit", CountableProductProto.ProductType);
            var loose = Module("StationModuleLoose", LooseProductProto.ProductType);
            var fluid = Module("StationModuleFluid", FluidProductProto.ProductType);
            var molten = Module("StationModuleMolten", MoltenProductProto.ProductType);
            Run(Db(unit, loose, fluid, molten),
                "station_unit_transfer_quantity=20", "station_unit_transfer_period=5",
                "station_loose_transfer_quantity=3", "station_loose_transfer_period=2",
                "station_fluid_transfer_quantity=8", "station_fluid_transfer_period=4",
                "station_molten_transfer_quantity=6", "station_molten_transfer_period=3");
            AssertTransfer(unit, 20, 5, 4f);
            AssertTransfer(loose, 3, 2, 1.5f);
            AssertTransfer(fluid, 8, 4, 2f);
            AssertTransfer(molten, 6, 3, 2f);
        }

        [Fact]
        public void LocomotivesTendersAndElectricLocomotivesAreScaled() {
            var locomotive = Locomotive(new LocomotiveProto("LocomotiveT1"), 1f, 1000, 100f);
            var tender = Locomotive(new TenderWagonProto("TenderT1"), 1f, 1000, 100f);
            var electric = Locomotive(new ElectricLocomotiveProto("ElectricLocomotiveT1", new Electricity(500)), 1f, 1000, 100f);
            Run(Db(locomotive, tender, electric),
                "locomotive_speed_multiplier=150", "locomotive_power_multiplier=200", "locomotive_tractive_effort_multiplier=50",
                "tender_speed_multiplier=50", "tender_power_multiplier=150", "tender_tractive_multiplier=300",
                "electric_locomotive_power_multiplier=200");
            AssertEngine(locomotive, 1.5f, 2000, 50f);
            AssertEngine(tender, 0.5f, 1500, 300f);
            AssertEngine(electric, 1.5f, 2000, 50f);
            Assert.Equal(1000, electric.PowerRequired.Kw);
        }

        [Fact]
        public void PhysicsSettingsScaleDragResistanceAndTrackSpeed() {
            var wagon = Car(new CargoWagonProto("CargoWagonT1", 120.Quantity(), 2));
            var locomotive = Car(new LocomotiveProto("LocomotiveT1"));
            var track = new TrainTrackProto("TrainTrack", new RelTile1f(Fix(0.5f)));
            Run(Db(wagon, locomotive, track),
                "air_drag_multiplier=50", "rolling_resistance_multiplier=200", "turn_speed_penalty_reduction=25");
            Assert.Equal(0.5f, TrainStaticData.AIR_DRAG_FUN_MULTIPLIER.ToFloat());
            foreach (TrainCarBaseProto car in new TrainCarBaseProto[] { wagon, locomotive }) {
                Assert.Equal(new[] { Fix(4f), Fix(1f), Fix(0.5f), Fix(8f), Fix(2f) }, Physics(car));
            }
            Assert.Equal(Fix(0.625f), track.MaxSpeedTilesPerTick.Value);
        }

        [Fact]
        public void GameConstantsFollowTheSettings() {
            Run(new ProtosDb(), "wagon_t1_capacity=100", "wagon_t2_capacity=600", "station_module_capacity=300",
                "station_unit_transfer_quantity=7", "station_unit_transfer_period=3",
                "station_loose_transfer_quantity=4", "station_fluid_transfer_quantity=5");
            Assert.Equal(new[] { 100, 600, 300, 7, 3, 4, 5 }, new[] {
                TrainWagonsData.T1_WAGON_CAPACITY.Value, TrainWagonsData.T2_WAGON_CAPACITY.Value,
                TrainStationsData.T1_STATION_CAPACITY.Value, TrainStationsData.UNIT_TRANSFER_QUANTITY.Value,
                TrainStationsData.UNIT_TRANSFER_PERIOD.Ticks, TrainStationsData.LOOSE_TRANSFER_QUANTITY.Value,
                TrainStationsData.FLUID_TRANSFER_QUANTITY.Value });
        }

        [Fact]
        public void TranslationsLoadForTheGamesLanguage() {
            Run(new ProtosDb());
            Assert.Equal("列车容量", LocalizationManager.AlreadyLocalizedStrings["Train capacity"]);
            Assert.Equal("列车容量", ModTranslation.Get("Train capacity"));
        }

        [Fact]
        public void SwitchedOffGroupsStayUntouched() {
            var wagon = new CargoWagonProto("CargoWagonT1", 80.Quantity(), 2);
            var module = Module("StationModuleUnit", CountableProductProto.ProductType);
            var locomotive = Car(Locomotive(new LocomotiveProto("LocomotiveT1"), 1f, 1000, 100f));
            var track = new TrainTrackProto("TrainTrack", new RelTile1f(Fix(0.5f)));
            Run(Db(wagon, module, locomotive, track),
                "modify_wagon_capacities=false", "modify_station_capacities=false",
                "modify_station_throughput=false", "modify_train_speed=false",
                "locomotive_speed_multiplier=150", "air_drag_multiplier=50", "turn_speed_penalty_reduction=25");
            Assert.Equal((80, 40, 80), (wagon.Capacity.Value, wagon.SubCarCapacity.Value, TrainWagonsData.T1_WAGON_CAPACITY.Value));
            Assert.Equal((160, 160), (module.Capacity.Value, TrainStationsData.T1_STATION_CAPACITY.Value));
            AssertTransfer(module, 5, 20, 0.25f);
            Assert.Equal(5, TrainStationsData.UNIT_TRANSFER_QUANTITY.Value);
            AssertEngine(locomotive, 1f, 1000, 100f);
            Assert.Equal(new[] { Fix(2f), Fix(1f), Fix(0.5f), Fix(8f), Fix(2f) }, Physics(locomotive));
            Assert.Equal((Fix(2f), 1f, Fix(0.5f)),
                (Train.MAX_SPEED.Value, TrainStaticData.AIR_DRAG_FUN_MULTIPLIER.ToFloat(), track.MaxSpeedTilesPerTick.Value));
        }

        [Fact]
        public void ModulesOutsideAKindKeepTheirSettings() {
            var noProduct = new TrainStationModuleProto("StationModuleNoProduct", ProductType.NONE, 40.Quantity(), 1.Quantity(), 1.Ticks());
            var otherKind = Module("StationModuleVirtual", new ProductType("Virtual"));
            Run(Db(noProduct, otherKind));
            Assert.Equal(40, noProduct.Capacity.Value);
            AssertTransfer(noProduct, 1, 1, 1f);
            Assert.Equal(240, otherKind.Capacity.Value);
            AssertTransfer(otherKind, 5, 20, 0.25f);
        }

        [Fact]
        public void SpeedCapRisesOnlyAboveHundredAndBoundsEachCar() {
            var slow = Locomotive(new LocomotiveProto("LocomotiveSlow"), 1f, 1000, 100f);
            Run(Db(slow), "locomotive_speed_multiplier=50");
            Assert.Equal((Fix(2f), Fix(0.5f)), (Train.MAX_SPEED.Value, slow.MaxSpeed.Value));

            var fast = Locomotive(new LocomotiveProto("LocomotiveFast"), 2.5f, 1000, 100f);
            var corrupted = Locomotive(new LocomotiveProto("LocomotiveCorrupted"), 35f, 1000, 100f);
            Run(Db(fast, corrupted), "locomotive_speed_multiplier=150");
            Assert.Equal((Fix(3f), Fix(3f), Fix(35f)), (Train.MAX_SPEED.Value, fast.MaxSpeed.Value, corrupted.MaxSpeed.Value));
        }

        [Fact]
        public void ProtectedOverflowEndsAtMaxValue() {
            var locomotive = Locomotive(new LocomotiveProto("LocomotiveT1"), 1f, 1000, 20000f);
            Run(Db(locomotive), "protect_overflow=true", "locomotive_tractive_effort_multiplier=200");
            Assert.Equal(Fix32.MaxValue, locomotive.StartingTractiveEffort);
        }

        [Fact]
        public void TendersAreFoundByTypeOrIdAndNeutralMultipliersChangeNothing() {
            var byType = Locomotive(new TenderWagonProto("CoalCar"), 1f, 1000, 100f);
            var byId = Locomotive(new LocomotiveProto("SteamTENDER"), 1f, 1000, 100f);
            var locomotive = Locomotive(new LocomotiveProto("LocomotiveT1"), 1f, 1000, 100f);
            var electric = Locomotive(new ElectricLocomotiveProto("ElectricLocomotiveT1", new Electricity(500)), 1f, 1000, 100f);
            Run(Db(byType, byId, locomotive, electric), "tender_power_multiplier=50", "electric_locomotive_power_multiplier=200");
            Assert.Equal((500, 500, 1000, 1000), (byType.EnginePowerKw.Kw, byId.EnginePowerKw.Kw, locomotive.EnginePowerKw.Kw, electric.EnginePowerKw.Kw));
            Assert.Equal(1000, electric.PowerRequired.Kw);
        }

        [Fact]
        public void TrackSpeedIsRaisedCappedAndSkippedWhenAbnormal() {
            var slow = new TrainTrackProto("TrackSlow", new RelTile1f(Fix(0.5f)));
            var fast = new TrainTrackProto("TrackFast", new RelTile1f(Fix(45f)));
            var corrupted = new TrainTrackProto("TrackCorrupted", new RelTile1f(Fix(120f)));
            Run(Db(slow, fast, corrupted), "turn_speed_penalty_reduction=25");
            Assert.Equal((Fix(0.625f), Fix(50f), Fix(120f)),
                (slow.MaxSpeedTilesPerTick.Value, fast.MaxSpeedTilesPerTick.Value, corrupted.MaxSpeedTilesPerTick.Value));
        }

        [Fact]
        public void FormattingFallsBackToTheEnglishTemplate() {
            Run(new ProtosDb());
            Assert.Equal("列车容量 5", ModTranslation.GetFmt("Train capacity {0}", 5));
            Assert.Equal("Speed 5", ModTranslation.GetFmt("Speed {0}", 5));
        }

        /// <summary>
        /// A GUID-named folder under the temp path keeps each test run's root separate.
        /// translations/zh.json sits in it the way the game keeps translations beside the mod's
        /// DLL.
        /// </summary>
        private static string CreateModRoot() {
            string root = Path.Combine(Path.GetTempPath(), "TrainCapacityTweaks.Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "translations"));
            File.WriteAllText(Path.Combine(root, "translations", "zh.json"),
                "{ \"Train capacity\": \"列车容量\", \"Train capacity {0}\": \"列车容量 {0}\", \"Speed {0}\": \"速度 {1}\" }");
            return root;
        }

        /// <summary>Does the game's part: constructs the mod with these settings and registers its prototypes.</summary>
        private static void Run(ProtosDb db, params string[] settings) {
            // Set before every run because the stub's CurrentLangInfo reads the current UI
            // culture.
            CultureInfo.CurrentUICulture = new CultureInfo("zh-CN");
            // Split without a limit keeps only the text up to a second '=' as the value. A
            // repeated key makes ToDictionary throw.
            var manifest = new ModManifest(s_modRoot, settings.Select(s => s.Split('=')).ToDictionary(p => p[0], p => p[1]));
            // A new mod is built for each run, and RegisterPrototypes works on the db the caller
            // passed in.
            new TrainCapacityTweaksMod(manifest).RegisterPrototypes(new ProtoRegistrator(db));
        }

        private static ProtosDb Db(params Proto[] protos) {
            var db = new ProtosDb();
            foreach (Proto proto in protos) db.Add(proto);
            return db;
        }

        /// <summary>
        /// Fix32 compares raw values, so expected values go through the same FromFloat rounding as
        /// the values under test.
        /// </summary>
        private static Fix32 Fix(float value) => Fix32.FromFloat(value);

        /// <summary>
        /// Every module starts at capacity 160 with 5 per 20 ticks, which is a throughput of 0.25
        /// per tick.
        /// </summary>
        private static TrainStationModuleProto Module(string id, ProductType productType) =>
            new TrainStationModuleProto(id, productType, 160.Quantity(), 5.Quantity(), 20.Ticks());

        /// <summary>
        /// The five values are distinct, so a changed one is obvious in the Physics array. MaxSpeed
        /// is not set here.
        /// </summary>
        private static T Car<T>(T car) where T : TrainCarBaseProto {
            car.RollingResistanceCoefficientTimesThousand = Fix(2f);
            car.DragCoefficientStandalone = Fix(1f);
            car.DragCoefficientInline = Fix(0.5f);
            car.FrontalAreaM2 = Fix(8f);
            car.LengthDragAsExtraFrontalArea = Fix(2f);
            return car;
        }

        /// <summary>
        /// Sets only the engine values; tests that also need physics wrap the result in Car.
        /// </summary>
        private static T Locomotive<T>(T locomotive, float speed, int powerKw, float tractiveEffort) where T : LocomotiveProto {
            locomotive.MaxSpeed = new RelTile1f(Fix(speed));
            locomotive.EnginePowerKw = new MechPower(powerKw);
            locomotive.StartingTractiveEffort = Fix(tractiveEffort);
            return locomotive;
        }

        /// <summary>
        /// Keeps the order rolling resistance, standalone drag, inline drag, frontal area, length
        /// drag, which the expected arrays follow.
        /// </summary>
        private static Fix32[] Physics(TrainCarBaseProto car) => new[] {
            car.RollingResistanceCoefficientTimesThousand, car.DragCoefficientStandalone, car.DragCoefficientInline,
            car.FrontalAreaM2, car.LengthDragAsExtraFrontalArea };

        /// <summary>
        /// Comparing one tuple reports all three values in a single failure.
        /// </summary>
        private static void AssertTransfer(TrainStationModuleProto module, int quantity, int periodTicks, float perTick) =>
            Assert.Equal((quantity, periodTicks, Fix(perTick)),
                (module.TransferQuantity.Value, module.TransferPeriod.Ticks, module.ThroughputPerTick.Value));

        /// <summary>
        /// MaxSpeed and tractive effort are compared as Fix32, power as whole kW.
        /// </summary>
        private static void AssertEngine(LocomotiveProto locomotive, float speed, int powerKw, float tractiveEffort) =>
            Assert.Equal((Fix(speed), powerKw, Fix(tractiveEffort)),
                (locomotive.MaxSpeed.Value, locomotive.EnginePowerKw.Kw, locomotive.StartingTractiveEffort));
    }
}
