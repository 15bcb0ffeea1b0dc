// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.Common
{
    public interface ICoreAPI
    {
        EnumAppSide Side { get; }
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        IWorldAccessor World { get; }
        IEventAPI Event { get; }
        IChatCommandApi ChatCommands { get; }
        INetworkAPI Network { get; }
        IAssetManager Assets { get; }
        Vintagestory.Server.EntityTagRegistry EntityTagRegistry { get; }
        void RegisterEntityBehaviorClass(string code, Type behaviorType);
        void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
        void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType);
        string DataBasePath { get; }
        string GetOrCreateDataPath(string foldername);
        void RegisterBlockClass(string blockClassName, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockentityType);
        void RegisterItemClass(string itemClassName, Type itemType);
        T LoadModConfig<T>(string filename);
        Vintagestory.API.Datastructures.JsonObject LoadModConfig(string filename);
        void StoreModConfig<T>(T config, string filename);
    }
}
