// Stand-in for the host game's API, written from the parts' calls.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client
{
    public interface IClientPlayer : IPlayer
    {
        void TriggerFpAnimation(EnumHandInteract anim);
    }

    public interface IClientWorldAccessor : IWorldAccessor
    {
        IClientPlayer Player { get; }
        IPlayer[] AllPlayers { get; }
        ILoadedSound LoadSound(SoundParams sound);
    }

    /// <summary>A texture on the graphics card; here only its size and whether it was released.</summary>
    public class LoadedTexture : IDisposable
    {
        public int Width;
        public int Height;
        public bool Disposed { get; private set; }

        public LoadedTexture(ICoreClientAPI capi, int width = 0, int height = 0)
        {
            Width = width;
            Height = height;
        }

        public void Dispose() => Disposed = true;
    }

    public interface IGuiAPI
    {
        List<GuiDialog> OpenedGuis { get; }
        GuiComposer CreateCompo(string dialogName, ElementBounds bounds);
        LoadedTexture LoadSvgWithPadding(AssetLocation loc, int textureWidth, int textureHeight, int padding = 0, int? color = 0);
    }

    public enum EnumItemRenderTarget { Gui, HandFp, HandTp, HandTpOff, Ground }

    public class MultiTextureMeshRef : IDisposable
    {
        public bool Disposed { get; private set; }
        public void Dispose() => Disposed = true;
    }

    public class ItemRenderInfo
    {
        public MultiTextureMeshRef ModelRef;
        public ModelTransform Transform;
    }

    public interface ITexPositionSource { }

    public interface ITesselatorAPI
    {
        ITexPositionSource GetTextureSource(CollectibleObject collectible);
        void TesselateShape(string typeForLogging, Shape shapeBase, out MeshData modeldata, ITexPositionSource texSource, Vec3f meshRotationDeg = null);
        void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata);
        void TesselateBlock(Block block, out MeshData modeldata);
    }

    public interface IRenderAPI
    {
        MultiTextureMeshRef UploadMultiTextureMesh(MeshData data);
        MeshRef UploadMesh(MeshData data);
        void RenderMesh(MeshRef meshRef);
        void DeleteMesh(MeshRef meshRef);
        void BindTexture2d(int textureId);
        void GlToggleBlend(bool blend);
        int GetOrLoadTexture(AssetLocation name);
        IStandardShaderProgram PreparedStandardShader(int posX, int posY, int posZ);
        void RenderMultiTextureMesh(MultiTextureMeshRef mmr, string textureSampleName = "tex");
        float[] CurrentProjectionMatrix { get; }
        void Render2DTexture(int textureid, float posX, float posY, float width, float height, float z = 50, Vec4f color = null);
        void RenderItemstackToGui(ItemSlot inSlot, double posX, double posY, double posZ, float size, int color, float dt, bool shading = true, bool origRotate = false, bool showStackSize = true);
        void Render2DLoadedTexture(LoadedTexture textTexture, float posX, float posY, float z = 50);
        float[] CameraMatrixOriginf { get; }
        Vec4f FogColor { get; }
        float FogDensity { get; }
        float FogMin { get; }
    }

    public interface ICoreClientAPI : ICoreAPI
    {
        ITesselatorAPI Tesselator { get; }
        ITesselatorManager TesselatorManager { get; }
        IRenderAPI Render { get; }
        void ShowChatMessage(string message);
        IGuiAPI Gui { get; }
        new IClientWorldAccessor World { get; }
        new IClientEventAPI Event { get; }
        IShaderAPI Shader { get; }
        IAmbientManager Ambient { get; }
        bool IsShuttingDown { get; }
        new IClientNetworkAPI Network { get; }
        IInputAPI Input { get; }
    }

    public enum GlKeys { A = 83, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z }
    public enum HotkeyType { GUIOrOtherControls, HelpAndOverlays, MovementControls, CharacterControls, InventoryHotkeys, CreativeOrSpectatorTool, CreativeTool, DevTool, MouseModifiers, MouseControls }
    public delegate bool ActionConsumable<T>(T t);

    public class KeyCombination
    {
        public int KeyCode;
    }

    public interface IInputAPI
    {
        void RegisterHotKey(string hotkeyCode, string name, GlKeys key, HotkeyType type = HotkeyType.CharacterControls, bool altPressed = false, bool ctrlPressed = false, bool shiftPressed = false);
        void SetHotKeyHandler(string hotkeyCode, ActionConsumable<KeyCombination> handler);
    }
}

namespace Vintagestory.API.Client
{
    /// <summary>A mesh; here only its vertex count, colours and size.</summary>
    public class MeshData
    {
        public int VerticesCount;
        public byte[] Rgba;
        public float Width, Height;

        /// <summary>
        /// The capacity becomes the vertex count here; in the game it only sizes the buffers, and
        /// VerticesCount starts at 0.
        /// </summary>
        public MeshData(int capacity = 0) { VerticesCount = capacity; }
        /// <summary>
        /// Rotate and Translate return the mesh unchanged here, while the game's versions move
        /// every vertex.
        /// </summary>
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ) => this;
        public MeshData Translate(float x, float y, float z) => this;
        /// <summary>
        /// The copy shares its Rgba array with the original here; the game's Clone copies the
        /// arrays.
        /// </summary>
        public MeshData Clone() => (MeshData)MemberwiseClone();
        /// <summary>
        /// Only the vertex count grows here; the game also appends the other mesh's vertices,
        /// colours and indices.
        /// </summary>
        public void AddMeshData(MeshData data) => VerticesCount += data.VerticesCount;
    }
}
