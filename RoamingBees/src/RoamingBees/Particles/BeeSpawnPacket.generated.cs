/*
 * Describes one bee spawn as a protobuf-net message: the hive block position, the planned path as
 * serializable point contracts, a facing string, a role, an entrance and a despawn position, and
 * an elapsed time in seconds. The two positions are exposed as System.Numerics vectors through
 * properties that convert to and from Vec3f backing fields. Only those backing fields carry
 * protobuf member numbers. An object initializer creating the packet with new must set every
 * required member. Equality, hashing and ToString follow the record pattern over the stored
 * fields.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
#nullable enable
#pragma warning disable CS1591, CS0612, CS3021, IDE1006
namespace RoamingBees.Particles
{
    [global::ProtoBuf.ProtoContract()]
    public struct BeeSpawnPacket : global::System.IEquatable<BeeSpawnPacket>
    {
        [global::ProtoBuf.ProtoMember(1)]
        public required global::Vintagestory.API.MathTools.BlockPos HivePosition;
        [global::ProtoBuf.ProtoMember(2)]
        public required global::RoamingBees.Particles.BeePlannedPathPointContract[] Path;
        [global::ProtoBuf.ProtoMember(3)]
        public required string Facing;
        [global::ProtoBuf.ProtoMember(4)]
        public required global::RoamingBees.Particles.BeeRole Role;
        /// <summary>
        /// Protobuf-serialized backing field for EntrancePosition; it is not marked required, and
        /// callers fill it through the required property's setter.
        /// </summary>
        [global::ProtoBuf.ProtoMember(5)]
        public global::Vintagestory.API.MathTools.Vec3f _EntrancePosition;
        [global::ProtoBuf.ProtoMember(6)]
        public global::Vintagestory.API.MathTools.Vec3f _DespawnPosition;
        /// <summary>
        /// Required and still settable after construction; the getter converts the Vec3f backing
        /// field on every read and returns a Vector3 struct copy, so changing the returned vector
        /// does not change the packet.
        /// </summary>
        public required global::System.Numerics.Vector3 EntrancePosition
        {
            readonly get
            {
                return global::BeltaBex.Common.VectorConversionUtils.ToVector3(this._EntrancePosition);
            }
            set
            {
                this._EntrancePosition = global::BeltaBex.Common.VectorConversionUtils.ToVec3f(value);
            }
        }
        /// <summary>
        /// Same pattern as EntrancePosition, backed by _DespawnPosition.
        /// </summary>
        public required global::System.Numerics.Vector3 DespawnPosition
        {
            readonly get
            {
                return global::BeltaBex.Common.VectorConversionUtils.ToVector3(this._DespawnPosition);
            }
            set
            {
                this._DespawnPosition = global::BeltaBex.Common.VectorConversionUtils.ToVec3f(value);
            }
        }
        /// <summary>
        /// TimeElapsedSeconds is member 7 though it is declared after the two position properties;
        /// protobuf member numbers, not declaration order, define the wire layout.
        /// </summary>
        [global::ProtoBuf.ProtoMember(7)]
        public required long TimeElapsedSeconds;
        public override readonly string ToString()
        {
            var builder = new global::System.Text.StringBuilder();
            builder.Append("BeeSpawnPacket");
            builder.Append(" { ");
            // PrintMembers always returns true, so a space always precedes the closing brace.
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }
        
        readonly private bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            builder.Append("HivePosition = ");
            builder.Append(this.HivePosition);
            builder.Append(", Path = ");
            // An array has no element-wise ToString, so this appends the array's type name rather
            // than the path points.
            builder.Append(this.Path);
            builder.Append(", Facing = ");
            builder.Append(this.Facing);
            builder.Append(", Role = ");
            builder.Append(this.Role.ToString());
            builder.Append(", _EntrancePosition = ");
            builder.Append(this._EntrancePosition);
            builder.Append(", _DespawnPosition = ");
            builder.Append(this._DespawnPosition);
            builder.Append(", EntrancePosition = ");
            builder.Append(this.EntrancePosition.ToString());
            builder.Append(", DespawnPosition = ");
            builder.Append(this.DespawnPosition.ToString());
            builder.Append(", TimeElapsedSeconds = ");
            builder.Append(this.TimeElapsedSeconds.ToString());
            return true;
        }
        
        public static bool operator !=(BeeSpawnPacket left, BeeSpawnPacket right) => !(left == right);
        public static bool operator ==(BeeSpawnPacket left, BeeSpawnPacket right) => left.Equals(right);
        /// <summary>
        /// Folds the seven stored fields with the multiplier -1521134295; Path contributes its
        /// array reference hash, matching the reference comparison in Equals.
        /// </summary>
        public override readonly int GetHashCode()
            => (((((((
                    global::System.Collections.Generic.EqualityComparer<global::Vintagestory.API.MathTools.BlockPos>.Default.GetHashCode(this.HivePosition)) * -1521134295 +
                    global::System.Collections.Generic.EqualityComparer<global::RoamingBees.Particles.BeePlannedPathPointContract[]>.Default.GetHashCode(this.Path)) * -1521134295 +
                    global::System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(this.Facing)) * -1521134295 +
                    global::System.Collections.Generic.EqualityComparer<global::RoamingBees.Particles.BeeRole>.Default.GetHashCode(this.Role)) * -1521134295 +
                    global::System.Collections.Generic.EqualityComparer<global::Vintagestory.API.MathTools.Vec3f>.Default.GetHashCode(this._EntrancePosition)) * -1521134295 +
                    global::System.Collections.Generic.EqualityComparer<global::Vintagestory.API.MathTools.Vec3f>.Default.GetHashCode(this._DespawnPosition)) * -1521134295 +
                    global::System.Collections.Generic.EqualityComparer<long>.Default.GetHashCode(this.TimeElapsedSeconds));
        public override readonly bool Equals(object? obj) => obj is BeeSpawnPacket && Equals((BeeSpawnPacket)obj);
        /// <summary>
        /// EqualityComparer of an array type uses reference equality, so two packets carrying
        /// element-wise identical paths in different arrays compare unequal; the positions compare
        /// via the stored Vec3f fields, not the vector properties.
        /// </summary>
        public readonly bool Equals(BeeSpawnPacket other) => 
            global::System.Collections.Generic.EqualityComparer<global::Vintagestory.API.MathTools.BlockPos>.Default.Equals(this.HivePosition, other.HivePosition) &&
            global::System.Collections.Generic.EqualityComparer<global::RoamingBees.Particles.BeePlannedPathPointContract[]>.Default.Equals(this.Path, other.Path) &&
            global::System.Collections.Generic.EqualityComparer<string>.Default.Equals(this.Facing, other.Facing) &&
            global::System.Collections.Generic.EqualityComparer<global::RoamingBees.Particles.BeeRole>.Default.Equals(this.Role, other.Role) &&
            global::System.Collections.Generic.EqualityComparer<global::Vintagestory.API.MathTools.Vec3f>.Default.Equals(this._EntrancePosition, other._EntrancePosition) &&
            global::System.Collections.Generic.EqualityComparer<global::Vintagestory.API.MathTools.Vec3f>.Default.Equals(this._DespawnPosition, other._DespawnPosition) &&
            global::System.Collections.Generic.EqualityComparer<long>.Default.Equals(this.TimeElapsedSeconds, other.TimeElapsedSeconds);
    }
}
