/*
 * Carries one planned bee path point in a form protobuf-net can serialize, holding Vintage Story
 * Vec3f fields where the runtime BeePlannedPathPoint uses System.Numerics vectors. FromPoint and
 * ToPoint convert between the two, copying Position component by component and passing the
 * optional look direction through the nullable LookDirection property. A missing look direction is
 * stored as a default-constructed Vec3f instead of null. Reading treats any vector with squared
 * length at or below 0.0001 as missing. Equality, hashing and ToString follow the record pattern
 * over the four stored fields.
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
    public struct BeePlannedPathPointContract : global::System.IEquatable<BeePlannedPathPointContract>
    {
        [global::ProtoBuf.ProtoMember(1)]
        public global::Vintagestory.API.MathTools.Vec3f Position;
        [global::ProtoBuf.ProtoMember(2)]
        public bool IsIntermediate;
        [global::ProtoBuf.ProtoMember(3)]
        public bool IsSlowdown;
        /// <summary>
        /// Serialized backing store for LookDirection; the constructor and the init accessor both
        /// put a non-null Vec3f here.
        /// </summary>
        [global::ProtoBuf.ProtoMember(4)]
        public global::Vintagestory.API.MathTools.Vec3f _LookDirection;
        public BeePlannedPathPointContract(
            global::Vintagestory.API.MathTools.Vec3f Position,
            bool IsIntermediate,
            bool IsSlowdown,
            global::System.Nullable<global::System.Numerics.Vector3> LookDirection = default)
        {
            this.Position = Position;
            this.IsIntermediate = IsIntermediate;
            this.IsSlowdown = IsSlowdown;
            // A missing direction makes the conditional null, and the ?? swaps in a fresh Vec3f,
            // so this constructor never leaves the field null.
            this._LookDirection = (LookDirection.HasValue
                ? global::BeltaBex.Common.VectorConversionUtils.ToVec3f(LookDirection.Value)
                : null) ?? new global::Vintagestory.API.MathTools.Vec3f();
        }
        public global::System.Nullable<global::System.Numerics.Vector3> LookDirection
        {
            readonly get
            {
                // Squared length above 0.0001 means length above 0.01; for example (0.005, 0, 0)
                // gives 0.000025 and reads as null, just like the placeholder stored for a missing
                // direction.
                return
                    _LookDirection.X*_LookDirection.X +
                    _LookDirection.Y*_LookDirection.Y +
                    _LookDirection.Z*_LookDirection.Z > 0.0001f
                        ? global::BeltaBex.Common.VectorConversionUtils.ToVector3(_LookDirection)
                        : null;
            }
            init
            {
                _LookDirection = value.HasValue
                    ? global::BeltaBex.Common.VectorConversionUtils.ToVec3f(value.Value)
                    : new global::Vintagestory.API.MathTools.Vec3f();
            }
        }
        /// <summary>
        /// Reads LookDirection through the property, so a stored direction of length 0.01 or less
        /// reaches the runtime point as null.
        /// </summary>
        public readonly global::RoamingBees.Particles.BeePlannedPathPoint ToPoint() => new global::RoamingBees.Particles.BeePlannedPathPoint(
            new global::System.Numerics.Vector3(this.Position.X, this.Position.Y, this.Position.Z), this.IsIntermediate, this.IsSlowdown, this.LookDirection);
        /// <summary>
        /// Followed by ToPoint, this returns the same position and flags, but a look direction too
        /// short to pass the getter's threshold comes back as null.
        /// </summary>
        public static global::RoamingBees.Particles.BeePlannedPathPointContract FromPoint(global::RoamingBees.Particles.BeePlannedPathPoint p) => new global::RoamingBees.Particles.BeePlannedPathPointContract(
            new global::Vintagestory.API.MathTools.Vec3f(p.Position.X, p.Position.Y, p.Position.Z), p.IsIntermediate, p.IsSlowdown, p.LookDirection);
        public override readonly string ToString()
        {
            var builder = new global::System.Text.StringBuilder();
            builder.Append("BeePlannedPathPointContract");
            builder.Append(" { ");
            // PrintMembers always returns true, so the text always ends with a space before the
            // closing brace.
            if (PrintMembers(builder))
                builder.Append(' ');
            builder.Append('}');
            return builder.ToString();
        }
        
        readonly private bool PrintMembers(global::System.Text.StringBuilder builder)
        {
            builder.Append("Position = ");
            builder.Append(this.Position);
            builder.Append(", IsIntermediate = ");
            builder.Append(this.IsIntermediate.ToString());
            builder.Append(", IsSlowdown = ");
            builder.Append(this.IsSlowdown.ToString());
            builder.Append(", _LookDirection = ");
            builder.Append(this._LookDirection);
            builder.Append(", LookDirection = ");
            builder.Append(this.LookDirection.ToString());
            return true;
        }
        
        public static bool operator !=(BeePlannedPathPointContract left, BeePlannedPathPointContract right) => !(left == right);
        public static bool operator ==(BeePlannedPathPointContract left, BeePlannedPathPointContract right) => left.Equals(right);
        /// <summary>
        /// Mixes the same four stored fields that Equals compares, multiplying the running hash by
        /// -1521134295 before adding each next field, so equal values give equal hashes.
        /// </summary>
        public override readonly int GetHashCode()
            => ((((
                    global::System.Collections.Generic.EqualityComparer<global::Vintagestory.API.MathTools.Vec3f>.Default.GetHashCode(this.Position)) * -1521134295 +
                    global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.IsIntermediate)) * -1521134295 +
                    global::System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(this.IsSlowdown)) * -1521134295 +
                    global::System.Collections.Generic.EqualityComparer<global::Vintagestory.API.MathTools.Vec3f>.Default.GetHashCode(this._LookDirection));
        public override readonly bool Equals(object? obj) => obj is BeePlannedPathPointContract && Equals((BeePlannedPathPointContract)obj);
        /// <summary>
        /// Compares the stored _LookDirection, not the LookDirection property, so two points whose
        /// directions both read as null can still be unequal.
        /// </summary>
        public readonly bool Equals(BeePlannedPathPointContract other) => 
            global::System.Collections.Generic.EqualityComparer<global::Vintagestory.API.MathTools.Vec3f>.Default.Equals(this.Position, other.Position) &&
            global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.IsIntermediate, other.IsIntermediate) &&
            global::System.Collections.Generic.EqualityComparer<bool>.Default.Equals(this.IsSlowdown, other.IsSlowdown) &&
            global::System.Collections.Generic.EqualityComparer<global::Vintagestory.API.MathTools.Vec3f>.Default.Equals(this._LookDirection, other._LookDirection);
        /// <summary>
        /// Position comes out as the stored Vec3f, but LookDirection goes through the property and
        /// comes out as a nullable System.Numerics vector.
        /// </summary>
        public readonly void Deconstruct(
            out global::Vintagestory.API.MathTools.Vec3f Position,
            out bool IsIntermediate,
            out bool IsSlowdown,
            out global::System.Nullable<global::System.Numerics.Vector3> LookDirection)
        {
            Position = this.Position;
            IsIntermediate = this.IsIntermediate;
            IsSlowdown = this.IsSlowdown;
            LookDirection = this.LookDirection;
        }
    }
}
