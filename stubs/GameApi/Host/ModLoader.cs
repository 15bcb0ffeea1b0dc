// Stand-in for the host game's engine: finds the parts in mods/, loads them and runs their mod systems' lifecycle.
using System.Reflection;
using System.Runtime.Loader;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace GameApi.Host
{
    public class ModLoader : IModLoader
    {
        private readonly CoreApi api;
        private readonly List<Mod> mods = new();
        private readonly List<ModSystem> systems = new();

        public IEnumerable<Mod> Mods => mods;
        public IEnumerable<ModSystem> Systems => systems;

        public ModLoader(CoreApi api) { this.api = api; }

        public bool IsModEnabled(string modID) => GetMod(modID) != null;
        public Mod GetMod(string modID) => mods.FirstOrDefault(m => m.Info.ModID == modID);

        public bool IsModSystemEnabled(string fullName) => systems.Any(s => s.GetType().FullName == fullName);
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem =>
            (T)systems.FirstOrDefault(s => withInheritance ? s is T : s.GetType() == typeof(T));

        /// <summary>Reads each mod folder's modinfo.json and loads its assembly (named like the folder).</summary>
        public static List<Mod> Discover(string modsPath)
        {
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string file = Directory.GetFiles(modsPath, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
                return file == null ? null : context.LoadFromAssemblyPath(file);
            };
            var found = new List<Mod>();
            // Only subfolders holding a modinfo.json are read. Zip archives and loose source files
            // in the mods folder are skipped, unlike the game, which loads those too. No
            // dependency or version checks are made.
            foreach (string folder in Directory.GetDirectories(modsPath).OrderBy(f => f, StringComparer.Ordinal))
            {
                string infoPath = Path.Combine(folder, "modinfo.json");
                if (!File.Exists(infoPath)) continue;
                var info = JsonConvert.DeserializeObject<ModInfo>(File.ReadAllText(infoPath));
                string dll = Path.Combine(folder, Path.GetFileName(folder) + ".dll");
                found.Add(new Mod
                {
                    Info = info,
                    FolderPath = folder,
                    Logger = new Logger(info.ModID),
                    Assembly = File.Exists(dll) ? LoadAssembly(dll) : null
                });
            }
            return found;
        }

        private static Assembly LoadAssembly(string path)
        {
            try
            {
                // Already loaded or referenced by the program (as in the tests): use that copy.
                return Assembly.Load(AssemblyName.GetAssemblyName(path));
            }
            catch (FileNotFoundException)
            {
                return AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(path));
            }
        }

        /// <summary>Creates this side's instance of every mod system the mods hold, and of the host's own systems.</summary>
        public void CreateSystems(IEnumerable<Mod> allMods, Mod gameMod, IEnumerable<Type> gameSystems)
        {
            mods.Add(gameMod);
            mods.AddRange(allMods);
            var candidates = gameSystems.Select(t => (gameMod, t)).Concat(allMods.Where(m => m.Assembly != null)
                .SelectMany(m => m.Assembly.GetTypes().Where(t => typeof(ModSystem).IsAssignableFrom(t) && !t.IsAbstract && t.IsPublic)
                .Select(t => (m, t))));
            foreach (var (mod, type) in candidates)
            {
                var system = (ModSystem)Activator.CreateInstance(type);
                system.Mod = mod;
                // As in the game, ShouldLoad decides per side. Here each type's instance is
                // created before that check, so its constructor runs on both sides.
                if (system.ShouldLoad(api.Side)) systems.Add(system);
            }
            systems.Sort((a, b) => a.ExecuteOrder().CompareTo(b.ExecuteOrder()));
        }

        public void RunPhase(Action<ModSystem> phase)
        {
            foreach (ModSystem system in systems.ToArray()) phase(system);
        }

        public void StartAll(Action loadAssets)
        {
            RunPhase(s => s.StartPre(api));
            RunPhase(s => s.Start(api));
            loadAssets();
            RunPhase(s => s.AssetsLoaded(api));
            RunPhase(s => s.AssetsFinalize(api));
            if (api is ICoreServerAPI sapi) RunPhase(s => s.StartServerSide(sapi));
            if (api is ICoreClientAPI capi) RunPhase(s => s.StartClientSide(capi));
        }

        public void DisposeAll()
        {
            for (int i = systems.Count - 1; i >= 0; i--) systems[i].Dispose();
        }
    }
}
