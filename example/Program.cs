// Does the game's part for the mod: takes the player's settings as key=value arguments, registers
// a few train protos, loads the mod, runs it and prints the values before and after.
using System;
using System.IO;
using System.Linq;
using Mafi;
using Mafi.Base.Prototypes.Trains;
using Mafi.Core.Mods;
using Mafi.Core.Products;
using Mafi.Core.Prototypes;
using Mafi.Core.Trains;
using Mafi.TrainsDlc;
using TrainCapacityTweaks;

// Reads the mod's settings from the command line and fills a ProtosDb with cargo wagons, station
// modules, locomotives and a track, each given the physics values every car needs. It then prints
// every proto and the static train data, builds TrainCapacityTweaksMod with a manifest for the
// DLL's folder, runs RegisterPrototypes against the same db, and prints everything again. The
// first dump comes before the mod is even constructed, so whatever its constructor changes appears
// only in the second. Splitting at the first '=' keeps any later '=' in the value: "a=b=c" gives
// key "a" and value "b=c". An argument with no '=' makes pair[1] throw IndexOutOfRangeException,
// and a repeated key makes ToDictionary throw.
var settings = args.Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]);
// The game keeps a mod's files, translations/ among them, in the folder of its DLL.
string modRoot = Path.GetDirectoryName(typeof(TrainCapacityTweaksMod).Assembly.Location);

var db = new ProtosDb();
db.Add(Car(new CargoWagonProto("CargoWagonT1", 80.Quantity(), 2)));
db.Add(Car(new CargoWagonProto("CargoWagonT2", 320.Quantity(), 4)));
db.Add(Car(new CargoWagonProto("MoltenWagon", 240.Quantity(), 3)));
db.Add(new TrainStationModuleProto("StationModuleUnit", CountableProductProto.ProductType, 160.Quantity(), 5.Quantity(), 20.Ticks()));
db.Add(new TrainStationModuleProto("StationModuleLoose", LooseProductProto.ProductType, 160.Quantity(), 2.Quantity(), 4.Ticks()));
db.Add(new TrainStationModuleProto("StationModuleFluid", FluidProductProto.ProductType, 160.Quantity(), 2.Quantity(), 4.Ticks()));
db.Add(new TrainStationModuleProto("StationModuleMolten", MoltenProductProto.ProductType, 160.Quantity(), 1.Quantity(), 2.Ticks()));
// ProductType.NONE prints as "none": this module stores no product.
db.Add(new TrainStationModuleProto("StationModuleNoProduct", ProductType.NONE, 40.Quantity(), 1.Quantity(), 1.Ticks()));
// TenderWagonProto and ElectricLocomotiveProto both derive from LocomotiveProto, so all three go
// through Locomotive. Tractive effort comes out as 250, 50 and 375.
db.Add(Locomotive(new LocomotiveProto("LocomotiveT1"), 1000));
db.Add(Locomotive(new TenderWagonProto("TenderT1"), 200));
db.Add(Locomotive(new ElectricLocomotiveProto("ElectricLocomotiveT1", new Electricity(1500)), 1500));
db.Add(new TrainTrackProto("TrainTrack", new RelTile1f(Fix32.FromFloat(0.8f))));

Print("before", db);
var mod = new TrainCapacityTweaksMod(new ModManifest(modRoot, settings));
// The registrator wraps the same db, so changes the mod makes to these protos show in the second
// dump.
mod.RegisterPrototypes(new ProtoRegistrator(db));
Print("after", db);

// Gives a car the six physics fields, including a max speed of 1 tile per tick. It returns the
// same instance so a constructor call can be wrapped inline.
static T Car<T>(T car) where T : TrainCarBaseProto {
    car.MaxSpeed = new RelTile1f(Fix32.FromFloat(1f));
    car.RollingResistanceCoefficientTimesThousand = Fix32.FromFloat(2f);
    car.DragCoefficientStandalone = Fix32.FromFloat(0.8f);
    car.DragCoefficientInline = Fix32.FromFloat(0.2f);
    car.FrontalAreaM2 = Fix32.FromFloat(9f);
    car.LengthDragAsExtraFrontalArea = Fix32.FromFloat(0.5f);
    return car;
}

// Runs Car first so locomotives share the wagons' physics. Starting tractive effort is a quarter
// of the power: 1000 kW gives 250.
static T Locomotive<T>(T locomotive, int powerKw) where T : LocomotiveProto {
    Car(locomotive).EnginePowerKw = new MechPower(powerKw);
    locomotive.StartingTractiveEffort = Fix32.FromFloat(powerKw / 4f);
    return locomotive;
}

static void Print(string title, ProtosDb db) {
    Console.WriteLine($"--- {title} ---");
    foreach (Proto proto in db.All<Proto>()) {
        // ElectricLocomotiveProto has to come before LocomotiveProto, which it derives from; in
        // the other order its arm would be subsumed and the compiler rejects it. A
        // TenderWagonProto falls into the LocomotiveProto arm.
        Console.WriteLine(proto switch {
            CargoWagonProto w => $"{w.Id}: capacity {w.Capacity}, sub-car capacity {w.SubCarCapacity} x {w.SubCarCount}{Physics(w)}",
            ElectricLocomotiveProto e => $"{Engine(e)}, power required {e.PowerRequired}{Physics(e)}",
            LocomotiveProto l => $"{Engine(l)}{Physics(l)}",
            TrainStationModuleProto m => $"{m.Id}: product {m.ProductType}, capacity {m.Capacity}, " +
                $"transfer {m.TransferQuantity} every {m.TransferPeriod}, throughput {m.ThroughputPerTick} per tick",
            TrainTrackProto t => $"{t.Id}: max speed {t.MaxSpeedTilesPerTick}",
            _ => proto.Id.ToString(),
        });
    }
    // These class-level values are printed in both dumps, so changes to them show up alongside
    // changes to the protos.
    Console.WriteLine($"TrainWagonsData: T1 {TrainWagonsData.T1_WAGON_CAPACITY}, T2 {TrainWagonsData.T2_WAGON_CAPACITY}");
    Console.WriteLine($"TrainStationsData: T1 station {TrainStationsData.T1_STATION_CAPACITY}, " +
        $"unit {TrainStationsData.UNIT_TRANSFER_QUANTITY} every {TrainStationsData.UNIT_TRANSFER_PERIOD}, " +
        $"loose {TrainStationsData.LOOSE_TRANSFER_QUANTITY}, fluid {TrainStationsData.FLUID_TRANSFER_QUANTITY}");
    Console.WriteLine($"Train.MAX_SPEED {Train.MAX_SPEED}, TrainStaticData.AIR_DRAG_FUN_MULTIPLIER {TrainStaticData.AIR_DRAG_FUN_MULTIPLIER}");
}

// Shared by both locomotive arms; the electric arm appends PowerRequired after it.
static string Engine(LocomotiveProto l) =>
    $"{l.Id}: speed {l.MaxSpeed}, power {l.EnginePowerKw}, tractive effort {l.StartingTractiveEffort}";

// Starts with "; " because it is appended to each car's own text.
static string Physics(TrainCarBaseProto c) =>
    $"; rolling resistance {c.RollingResistanceCoefficientTimesThousand}, drag {c.DragCoefficientStandalone} / {c.DragCoefficientInline}, " +
    $"frontal area {c.FrontalAreaM2}, length drag {c.LengthDragAsExtraFrontalArea}";
