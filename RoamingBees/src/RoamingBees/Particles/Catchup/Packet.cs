/*
 * Defines protobuf messages for catching up on one hive's bee particles: a request naming the hive
 * position, and a reply with that position and its spawn packets. It also defines a manager that
 * holds the catchup source and the API cast to its server or client type.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using ProtoBuf;
using Vintagestory.API.Server;
using Vintagestory.API.Client;
using Vintagestory.API.Util;


namespace RoamingBees.Particles.Catchup {
    [ProtoContract]
    public record struct BeeCatchupPacket {
        /// <summary>
        /// ProtoMember numbers are the wire tags, so renumbering breaks reading previously
        /// serialized packets.
        /// </summary>
        [ProtoMember(1)]
        public required BlockPos HivePosition;
        [ProtoMember(2)]
        public required IEnumerable<BeeSpawnPacket> SpawnPackets;
    }
    [ProtoContract]
    public record struct BeeCatchupRequestPacket {
        [ProtoMember(1)]
        public required BlockPos HivePosition;
    }
    
    public class ParticleCatchupManager {
        public ParticleCatchupManager(IBeeSpawnCatchup origin, ICoreAPI api) {
            Origin = origin;
            // The as casts leave the non-matching side null, so check the relevant property before
            // use.
            ServerApi = api as ICoreServerAPI;
            ClientApi = api as ICoreClientAPI;
        }
        public IBeeSpawnCatchup Origin { get; }
        public ICoreServerAPI? ServerApi { get; }
        public ICoreClientAPI? ClientApi { get; }
        
        public void SendCatchup() {

        }
    }
}
