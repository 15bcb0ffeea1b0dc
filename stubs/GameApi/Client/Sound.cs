// Stand-in for the host game's API, written from the parts' calls. Nothing is heard: a sound keeps its state.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public class SoundParams
    {
        public AssetLocation Location;
        public Vec3f Position;
        public bool ShouldLoop;
        public bool DisposeOnFinish = true;
        public float Pitch = 1;
        public float Volume = 1;
        public float Range = 32;
    }

    public interface ILoadedSound : IDisposable
    {
        bool IsPlaying { get; }
        bool IsDisposed { get; }
        SoundParams Params { get; }
        void Start();
        void Stop();
        void SetPitch(float pitch);
        void SetPosition(Vec3f position);
    }

    public class LoadedSound : ILoadedSound
    {
        public LoadedSound(SoundParams soundParams) { Params = soundParams; }

        public SoundParams Params { get; }
        public bool IsPlaying { get; private set; }
        public bool IsDisposed { get; private set; }
        public void Start() => IsPlaying = true;
        public void Stop() => IsPlaying = false;
        public void SetPitch(float pitch) => Params.Pitch = pitch;
        public void SetPosition(Vec3f position) => Params.Position = position;
        public void Dispose()
        {
            IsPlaying = false;
            IsDisposed = true;
        }
    }
}

namespace Vintagestory.API.Common
{
    public enum EnumParticleModel { Quad, Cube }

    /// <summary>What a particle burst looks like and where it starts.</summary>
    public class SimpleParticleProperties
    {
        public Vec3d MinPos, AddPos;
        public Vec3f MinVelocity, AddVelocity;
        public float MinSize = 1, MaxSize = 1, LifeLength = 1, MinQuantity = 1, AddQuantity, GravityEffect = 1;
        public int Color;
        public bool WithTerrainCollision = true, SelfPropelled, RandomVelocityChange, WindAffected;
        public EnumParticleModel ParticleModel = EnumParticleModel.Cube;

        /// <summary>
        /// The copy shares its position and velocity vectors with the original here; the game's
        /// copy does not.
        /// </summary>
        public SimpleParticleProperties Clone(IWorldAccessor worldForResolve) => (SimpleParticleProperties)MemberwiseClone();
    }

    /// <summary>Which animation to play, how fast and how it eases in and out.</summary>
    public class AnimationMetaData
    {
        public string Code;
        public string Animation;
        public float AnimationSpeed = 1;
        public float EaseInSpeed = 1;
        public float EaseOutSpeed = 1;
    }

    /// <summary>A behavior the block's JSON gives its block entity; it hears of the entity's life.</summary>
    public abstract class BlockEntityBehavior
    {
        public BlockEntity Blockentity;
        public Datastructures.JsonObject properties;
        public ICoreAPI Api => Blockentity.Api;
        public MathTools.BlockPos Pos => Blockentity.Pos;
        public Block Block => Blockentity.Block;

        protected BlockEntityBehavior(BlockEntity blockentity) { Blockentity = blockentity; }

        public virtual void Initialize(ICoreAPI api, Datastructures.JsonObject properties) { this.properties = properties; }
        public virtual void OnBlockRemoved() { }
        public virtual void OnBlockUnloaded() { }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve) { }
        public virtual void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc) { }
    }
}

namespace Vintagestory.API.Server
{
    public class ChunkLoadOptions
    {
        public bool KeepLoaded;
        public Action OnLoaded;
    }
}
