using Footprints.src.utils;
using System;
using System.Numerics;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace components.Footprints
{
    /// <summary>
    /// One print on the ground. It fades over its lifetime, measured on the game clock, and expires
    /// at its end.
    /// </summary>
    public class Footprint
    {
        public const long LifetimeMs = 120_000;

        private static int nextId;

        /// <summary>
        /// The game clock in milliseconds; the mod system points it at the client world.
        /// </summary>
        public static Func<long> Clock = () => Environment.TickCount64;

        private readonly long createdMs;

        public int Id { get; }
        public Vec3f Position { get; }
        public float YawDeg { get; }
        public bool IsForPlayer { get; }
        public bool LeftFoot { get; }
        public float Intensity { get; }
        public EPrintTexture Texture { get; }
        public int TextureIndex { get; }
        public bool Visible { get; set; }
        public float Size { get; set; } = 1f;
        public Vector4? TextureCoords { get; set; }

        public Footprint(Vec3f pos, float yawDeg, bool isForPlayer, bool leftFoot, float intensity, EPrintTexture texture, bool visible, int textureIndex)
        {
            Id = System.Threading.Interlocked.Increment(ref nextId);
            Position = pos;
            YawDeg = yawDeg;
            IsForPlayer = isForPlayer;
            LeftFoot = leftFoot;
            Intensity = intensity;
            Texture = texture;
            Visible = visible;
            TextureIndex = textureIndex;
            createdMs = Clock();
        }

        public float RemainingLifeFraction => Math.Clamp(1f - (Clock() - createdMs) / (float)LifetimeMs, 0f, 1f);
        public bool IsExpired => Clock() - createdMs >= LifetimeMs;

        /// <summary>
        /// The point beside the feet: sideOffset to the left or right of the facing yaw, at the
        /// height of the feet.
        /// </summary>
        public static Vec3f GetGroundedPos(Vec3d pos, float yawRad, float sideOffset, bool leftFoot, EPrintTexture tex, int textureIndex)
        {
            float side = leftFoot ? -sideOffset : sideOffset;
            return new Vec3f((float)(pos.X + Math.Cos(yawRad) * side), (float)pos.Y, (float)(pos.Z - Math.Sin(yawRad) * side));
        }

        /// <summary>
        /// Puts the print on top of the ground under it. No print goes where there is no solid
        /// ground just below, or into a liquid.
        /// </summary>
        public static Vec3f ProcessPos(Vec3f pos, Entity entity)
        {
            IBlockAccessor blocks = entity.World.BlockAccessor;
            var at = new BlockPos((int)Math.Floor(pos.X), (int)Math.Floor(pos.Y), (int)Math.Floor(pos.Z));
            if (blocks.GetBlock(at).IsLiquid()) return null;
            Block ground = blocks.GetBlock(at.DownCopy());
            if (ground.BlockMaterial == EnumBlockMaterial.Air || ground.IsLiquid() || ground.Replaceable >= 6000) return null;
            pos.Y = at.Y + 0.01f;
            return pos;
        }
    }
}
