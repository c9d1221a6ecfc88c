// Stand-in for the game's Mafi.Core assembly (collections, localization, mods, prototypes, products
// and trains): only the members that the mod, the example and the tests call. A build for the game
// references the game's own assembly instead.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Mafi.Collections;
using Mafi.Core.Prototypes;

namespace Mafi.Collections {

    public class Dict<TKey, TValue> : Dictionary<TKey, TValue> { }
}

namespace Mafi.Localization {

    public readonly struct LocStrFormatted {
        private readonly string m_text;

        public LocStrFormatted(string text) {
            m_text = text;
        }

        public override string ToString() => m_text;
    }

    public sealed class LangInfo {
        public LangInfo(string cultureInfoId) {
            CultureInfoId = cultureInfoId;
        }

        public string CultureInfoId { get; }
    }

    public static class LocalizationManager {
        private static readonly Dictionary<string, string> s_alreadyLocalized = new Dictionary<string, string>();

        /// <summary>The game's language: the process's UI culture ("zh-CN", or "" when invariant).</summary>
        public static LangInfo CurrentLangInfo => new LangInfo(CultureInfo.CurrentUICulture.Name);

        /// <summary>Texts registered by mods, by id, for the host to read back.</summary>
        public static IReadOnlyDictionary<string, string> AlreadyLocalizedStrings => s_alreadyLocalized;

        public static void CreateAlreadyLocalizedStr(string id, string text) => s_alreadyLocalized[id] = text;
    }
}

namespace Mafi.Core.Mods {

    public sealed class ModManifest {
        public ModManifest(string rootDirectoryPath, IReadOnlyDictionary<string, string> settings) {
            RootDirectoryPath = rootDirectoryPath;
            Settings = settings;
        }

        public string RootDirectoryPath { get; }

        /// <summary>The player's settings for the mod, key to value.</summary>
        public IReadOnlyDictionary<string, string> Settings { get; }
    }

    public sealed class ModJsonConfig {
        private readonly IReadOnlyDictionary<string, string> m_values;

        internal ModJsonConfig(IReadOnlyDictionary<string, string> values) {
            m_values = values;
        }

        public int GetInt(string key, int defaultValue) =>
            m_values.TryGetValue(key, out string value) ? int.Parse(value, CultureInfo.InvariantCulture) : defaultValue;

        public bool GetBool(string key, bool defaultValue) =>
            m_values.TryGetValue(key, out string value) ? bool.Parse(value) : defaultValue;
    }

    public abstract class DataOnlyMod {
        protected DataOnlyMod(ModManifest manifest) {
            Manifest = manifest;
            JsonConfig = new ModJsonConfig(manifest.Settings);
        }

        public ModManifest Manifest { get; }

        public ModJsonConfig JsonConfig { get; }

        public virtual void EarlyInit(DependencyResolver resolver) { }

        public abstract void RegisterPrototypes(ProtoRegistrator registrator);

        public abstract void MigrateJsonConfig(VersionSlim fromVersion, Dict<string, object> json);
    }

    public interface IModData {
        void RegisterData(ProtoRegistrator registrator);
    }

    public sealed class ProtoRegistrator {
        public ProtoRegistrator(ProtosDb prototypesDb) {
            PrototypesDb = prototypesDb;
        }

        public ProtosDb PrototypesDb { get; }

        public void RegisterData<T>() where T : IModData, new() => new T().RegisterData(this);
    }
}

namespace Mafi.Core.Prototypes {

    public abstract class Proto {
        protected Proto(string id) {
            Id = new ID(id);
        }

        public ID Id { get; }

        public readonly struct ID {
            public ID(string value) {
                Value = value;
            }

            public string Value { get; }

            public override string ToString() => Value;
        }
    }

    public sealed class ProtosDb {
        private readonly List<Proto> m_protos = new List<Proto>();

        public void Add(Proto proto) => m_protos.Add(proto);

        /// <summary>Every proto of type T, subclasses included, in the order they were added.</summary>
        public IEnumerable<T> All<T>() where T : Proto => m_protos.OfType<T>();
    }
}

namespace Mafi.Core.Products {

    public readonly struct ProductType : IEquatable<ProductType> {
        public static readonly ProductType NONE = default;

        private readonly string m_name;

        public ProductType(string name) {
            m_name = name;
        }

        public bool Equals(ProductType other) => m_name == other.m_name;
        public override bool Equals(object obj) => obj is ProductType other && Equals(other);
        public override int GetHashCode() => m_name?.GetHashCode() ?? 0;
        public override string ToString() => m_name ?? "none";
    }

    public static class CountableProductProto {
        public static readonly ProductType ProductType = new ProductType("Countable");
    }

    public static class LooseProductProto {
        public static readonly ProductType ProductType = new ProductType("Loose");
    }

    public static class FluidProductProto {
        public static readonly ProductType ProductType = new ProductType("Fluid");
    }

    public static class MoltenProductProto {
        public static readonly ProductType ProductType = new ProductType("Molten");
    }
}

namespace Mafi.Core.Trains {

    public abstract class TrainCarBaseProto : Proto {
        protected TrainCarBaseProto(string id) : base(id) { }

        public RelTile1f MaxSpeed;
        public Fix32 RollingResistanceCoefficientTimesThousand;
        public Fix32 DragCoefficientStandalone;
        public Fix32 DragCoefficientInline;
        public Fix32 FrontalAreaM2;
        public Fix32 LengthDragAsExtraFrontalArea;
    }

    public class CargoWagonProto : TrainCarBaseProto {
        // Never read here; the mod keeps it in step with Capacity by reflection.
#pragma warning disable CS0414
        private Quantity m_baseCapacity;
#pragma warning restore CS0414

        public CargoWagonProto(string id, Quantity capacity, int subCarCount) : base(id) {
            m_baseCapacity = capacity;
            Capacity = capacity;
            SubCarCount = subCarCount;
            SubCarCapacity = capacity / subCarCount;
        }

        public Quantity Capacity { get; }
        public Quantity SubCarCapacity { get; }
        public int SubCarCount { get; }
    }

    public class LocomotiveProto : TrainCarBaseProto {
        public LocomotiveProto(string id) : base(id) { }

        public MechPower EnginePowerKw;
        public Fix32 StartingTractiveEffort;
    }

    public class TenderWagonProto : LocomotiveProto {
        public TenderWagonProto(string id) : base(id) { }
    }

    public abstract class EntityWithTrainTrackBaseProto : Proto {
        protected EntityWithTrainTrackBaseProto(string id, RelTile1f maxSpeedTilesPerTick) : base(id) {
            MaxSpeedTilesPerTick = maxSpeedTilesPerTick;
        }

        public RelTile1f MaxSpeedTilesPerTick { get; }
    }

    public class TrainTrackProto : EntityWithTrainTrackBaseProto {
        public TrainTrackProto(string id, RelTile1f maxSpeedTilesPerTick) : base(id, maxSpeedTilesPerTick) { }
    }

    public static class TrainStaticData {
        public static Percent AIR_DRAG_FUN_MULTIPLIER = 100.Percent();
    }

    public static class Train {
        /// <summary>Speed cap of every train, in tiles per tick.</summary>
        public static RelTile1f MAX_SPEED = new RelTile1f(Fix32.FromFloat(1.5f));
    }
}
