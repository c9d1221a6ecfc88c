// Stand-in for the game's Mafi.TrainsDlc assembly: only the electric locomotive that the mod looks
// up by name. A build for the game references the game's own assembly instead.
using Mafi.Core.Trains;

namespace Mafi.TrainsDlc {

    public class ElectricLocomotiveProto : LocomotiveProto {
        public ElectricLocomotiveProto(string id, Electricity powerRequired) : base(id) {
            PowerRequired = powerRequired;
        }

        public Electricity PowerRequired { get; }
    }
}
