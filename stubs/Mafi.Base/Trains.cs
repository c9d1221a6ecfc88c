// Stand-in for the game's Mafi.Base assembly: only the train data and protos that the mod, the
// example and the tests call, starting at base values chosen for this stand-in. A build for the
// game references the game's own assembly instead.
using Mafi.Core.Products;
using Mafi.Core.Prototypes;

namespace Mafi.Base.Prototypes.Trains {

    public class TrainStationModuleProto : Proto {
        public TrainStationModuleProto(string id, ProductType productType, Quantity capacity,
                Quantity transferQuantity, Duration transferPeriod) : base(id) {
            ProductType = productType;
            Capacity = capacity;
            TransferQuantity = transferQuantity;
            TransferPeriod = transferPeriod;
            ThroughputPerTick = transferQuantity.AsPartial / transferPeriod.Ticks;
        }

        public Quantity Capacity;
        public Quantity TransferQuantity;
        public Duration TransferPeriod;
        /// <summary>NONE for a module that stores no product.</summary>
        public ProductType ProductType;

        public PartialQuantity ThroughputPerTick { get; }
    }

    public static class TrainWagonsData {
        public static Quantity T1_WAGON_CAPACITY = 80.Quantity();
        public static Quantity T2_WAGON_CAPACITY = 320.Quantity();
    }

    public static class TrainStationsData {
        public static Quantity T1_STATION_CAPACITY = 160.Quantity();
        public static Quantity UNIT_TRANSFER_QUANTITY = 5.Quantity();
        public static Duration UNIT_TRANSFER_PERIOD = 20.Ticks();
        public static Quantity LOOSE_TRANSFER_QUANTITY = 2.Quantity();
        public static Quantity FLUID_TRANSFER_QUANTITY = 2.Quantity();
    }
}
