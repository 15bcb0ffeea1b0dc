// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server = 1, Client = 2, Universal = 3 }

    public static class EnumAppSideExtensions
    {
        public static bool IsClient(this EnumAppSide side) => (side & EnumAppSide.Client) != 0;
        public static bool IsServer(this EnumAppSide side) => (side & EnumAppSide.Server) != 0;
    }

    public class ModInfo
    {
        public string Type;
        public string ModID;
        public string Name;
        public string Version;
    }

    public class Mod
    {
        public ModInfo Info { get; set; }
        public ILogger Logger { get; set; }
        public string FolderPath { get; set; }
        public System.Reflection.Assembly Assembly { get; set; }
    }

    public abstract class ModSystem
    {
        public Mod Mod { get; internal set; }

        public virtual bool ShouldLoad(EnumAppSide forSide) => true;
        public virtual double ExecuteOrder() => 0.1;
        public virtual void StartPre(ICoreAPI api) { }
        public virtual void Start(ICoreAPI api) { }
        public virtual void AssetsLoaded(ICoreAPI api) { }
        public virtual void AssetsFinalize(ICoreAPI api) { }
        public virtual void StartServerSide(Server.ICoreServerAPI api) { }
        public virtual void StartClientSide(Client.ICoreClientAPI api) { }
        public virtual void Dispose() { }
    }

    public interface IModLoader
    {
        bool IsModSystemEnabled(string fullName);
        IEnumerable<Mod> Mods { get; }
        IEnumerable<ModSystem> Systems { get; }
        bool IsModEnabled(string modID);
        Mod GetMod(string modID);
        T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    }
}
