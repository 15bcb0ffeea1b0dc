// Stand-in for the host game's API, written from the parts' calls. Nothing is drawn: what a renderer hands over is kept.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public enum EnumRenderStage { Before, Opaque, OIT, AfterOIT, ShadowFar, ShadowFarDone, ShadowNear, ShadowNearDone, AfterPostProcessing, AfterBlit, Ortho, AfterFinalComposition, Done }
    public enum EnumShaderType { FragmentShader, VertexShader, GeometryShader }

    public interface IRenderer : IDisposable
    {
        double RenderOrder { get; }
        int RenderRange { get; }
        void OnRenderFrame(float deltaTime, EnumRenderStage stage);
    }

    public class MeshRef
    {
        public MeshData Data;
        public bool Disposed;
    }

    public static class QuadMeshUtil
    {
        /// <summary>
        /// The position arguments are ignored and no vertex positions are made here; the game's
        /// quad is placed at x, y, z with the given size.
        /// </summary>
        public static MeshData GetCustomQuadModelData(float x, float y, float z, float width, float height) =>
            new(4) { Rgba = new byte[16], Width = width, Height = height };
    }

    public interface IShader
    {
        string Code { get; set; }
    }

    public interface IShaderProgram : IDisposable
    {
        IShader VertexShader { get; set; }
        IShader FragmentShader { get; set; }
        bool Compile();
        void Use();
        void Stop();
        void Uniform(string uniformName, float value);
        void Uniform(string uniformName, int value);
        void Uniform(string uniformName, Vec2f value);
        void Uniform(string uniformName, Vec3f value);
        void Uniform(string uniformName, Vec4f value);
        void UniformMatrix(string uniformName, float[] matrix);
    }

    public interface IShaderAPI
    {
        IShaderProgram NewShaderProgram();
        IShader NewShader(EnumShaderType shaderType);
        bool RegisterMemoryShaderProgram(string name, IShaderProgram program);
    }

    public interface IAmbientManager
    {
        float BlendedFlatFogDensity { get; }
        float BlendedFlatFogYPosForShader { get; }
    }

    public delegate bool ActionBoolReturn();
    public delegate void EntityDelegate(Entity entity);
    public delegate void EntityDespawnDelegate(Entity entity, EntityDespawnData reason);

    public delegate bool IsPlayerReadyDelegate(ref EnumHandling handling);

    public interface IClientEventAPI : IEventAPI
    {
        event EntityDelegate OnEntitySpawn;
        event IsPlayerReadyDelegate IsPlayerReady;
        event Action LevelFinalize;
        event EntityDelegate OnEntityLoaded;
        event EntityDespawnDelegate OnEntityDespawn;
        event ActionBoolReturn ReloadShader;
        event Action ReloadTextures;
        void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
        void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
    }
}

namespace Vintagestory.API.Client
{
    public interface ITerrainMeshPool { }

    public interface ITesselatorManager
    {
        MultiTextureMeshRef GetDefaultBlockMeshRef(Block block);
    }

    public class ModelTransform
    {
        public Vec3f Translation = new();
        public Vec3f Rotation = new();
        public Vec3f Origin = new(0.5f, 0.5f, 0.5f);
        public float Scale = 1;

        public ModelTransform Clone() => new() { Translation = Translation.Clone(), Rotation = Rotation.Clone(), Origin = Origin.Clone(), Scale = Scale };
    }

    public interface IStandardShaderProgram : IShaderProgram
    {
        float[] ModelMatrix { get; set; }
        float[] ViewMatrix { get; set; }
        float[] ProjectionMatrix { get; set; }
    }

    public enum EnumHandInteract { None, HeldItemAttack, HeldItemInteract, BlockInteract }
}

namespace Vintagestory.API.MathTools
{
    /// <summary>A 4x4 matrix, column by column.</summary>
    public class Matrixf
    {
        public float[] Values = new float[16];

        public Matrixf Identity()
        {
            // A new array replaces Values here, so code that holds the old array does not see the
            // reset; the game resets the values in place.
            Values = new float[16];
            Values[0] = Values[5] = Values[10] = Values[15] = 1;
            return this;
        }

        public Matrixf Translate(double x, double y, double z)
        {
            for (int i = 0; i < 4; i++) Values[12 + i] += Values[i] * (float)x + Values[4 + i] * (float)y + Values[8 + i] * (float)z;
            return this;
        }
    }
}
