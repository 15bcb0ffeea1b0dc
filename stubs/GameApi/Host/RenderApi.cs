// Stand-in for the host game's engine: the client's renderers, shaders and meshes. Nothing is drawn; what a frame
// hands over (textures bound, meshes rendered, uniforms) is kept so it can be read.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GameApi.Host
{
    /// <summary>Uploads nothing: a mesh gets a reference that can be disposed.</summary>
    public class RenderApi : IRenderAPI
    {
        private readonly AssetManager assets;
        private readonly Dictionary<AssetLocation, int> textures = new();

        public RenderApi(AssetManager assets) { this.assets = assets; }

        public List<(int TextureId, MeshRef Mesh)> RenderedMeshes { get; } = new();
        public List<(MultiTextureMeshRef Mesh, float[] ModelMatrix)> RenderedMultiTextureMeshes { get; } = new();
        private readonly StandardShaderProgram standardShader = new();

        public IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ)
        {
            // The position is ignored and no uniforms are set. The game fills in lighting and fog
            // for the block position here.
            standardShader.Use();
            return standardShader;
        }

        /// <summary>
        /// textureSampleName is ignored. Only the mesh and the model matrix set at that moment are
        /// kept.
        /// </summary>
        public void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName = "tex") =>
            RenderedMultiTextureMeshes.Add((mmr, standardShader.ModelMatrix));
        public int BoundTexture { get; private set; }
        public void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null) { }
        public void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, float dt, bool shading = true, bool origRotate = false, bool showStackSize = true) { }
        public void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50) { }

        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new();
        public MeshRef UploadMesh(MeshData data) => new() { Data = data };
        public void RenderMesh(MeshRef meshRef) => RenderedMeshes.Add((BoundTexture, meshRef));
        public void DeleteMesh(MeshRef meshRef) { if (meshRef != null) meshRef.Disposed = true; }
        public void BindTexture2d(int textureId) => BoundTexture = textureId;
        public void GlToggleBlend(bool blend) { }

        /// <summary>A texture id for an image among the assets; 0 when there is no such image.</summary>
        public int GetOrLoadTexture(AssetLocation name)
        {
            if (!assets.Exists(name)) return 0;
            return textures.TryGetValue(name, out int id) ? id : textures[name] = textures.Count + 1;
        }

        public float[] CurrentProjectionMatrix { get; } = new float[16];
        public float[] CameraMatrixOriginf { get; } = new float[16];
        public Vec4f FogColor { get; } = new(0.7f, 0.8f, 1f, 1f);
        public float FogDensity => 0.001f;
        public float FogMin => 0.1f;
    }

    public class Shader : IShader
    {
        public string Code { get; set; }
    }

    /// <summary>A shader program that keeps the last value set for each uniform.</summary>
    public class ShaderProgram : IShaderProgram
    {
        public IShader VertexShader { get; set; }
        public IShader FragmentShader { get; set; }
        public Dictionary<string, object> Uniforms { get; } = new();
        public bool Compiled, Disposed, InUse;

        /// <summary>
        /// Nothing is compiled: any non-null source for both shaders counts as success. The game
        /// returns false when GLSL compilation fails.
        /// </summary>
        public bool Compile() => Compiled = VertexShader?.Code != null && FragmentShader?.Code != null;
        public void Use() => InUse = true;
        public void Stop() => InUse = false;
        public void Dispose() => Disposed = true;
        public void Uniform(string uniformName, float value) => Uniforms[uniformName] = value;
        public void Uniform(string uniformName, int value) => Uniforms[uniformName] = value;
        public void Uniform(string uniformName, Vec2f value) => Uniforms[uniformName] = value;
        public void Uniform(string uniformName, Vec3f value) => Uniforms[uniformName] = value;
        public void Uniform(string uniformName, Vec4f value) => Uniforms[uniformName] = value;
        public void UniformMatrix(string uniformName, float[] matrix) => Uniforms[uniformName] = matrix;
    }

    public class StandardShaderProgram : ShaderProgram, IStandardShaderProgram
    {
        public float[] ModelMatrix { get; set; }
        public float[] ViewMatrix { get; set; }
        public float[] ProjectionMatrix { get; set; }
    }

    public class ShaderApi : IShaderAPI
    {
        public Dictionary<string, IShaderProgram> Programs { get; } = new();

        public IShaderProgram NewShaderProgram() => new ShaderProgram();
        public IShader NewShader(EnumShaderType shaderType) => new Shader();
        /// <summary>
        /// The program is stored as given, without compiling it, and true is returned every time.
        /// </summary>
        public bool RegisterMemoryShaderProgram(string name, IShaderProgram program)
        {
            Programs[name] = program;
            return true;
        }
    }

    public class AmbientManager : IAmbientManager
    {
        public float BlendedFlatFogDensity => 0;
        public float BlendedFlatFogYPosForShader => 0;
    }
}
