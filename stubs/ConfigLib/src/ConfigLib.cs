// Stand-in for the ConfigLib plug-in (in-game editing of other mods' config files), written from the parts' calls.
// A mod names its config file in assets/<domain>/config/configlib-patches.json ({ "file": "Name.json" }); its
// settings are the top-level values of that JSON file, set on a config object by property name.
using System.Reflection;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace ConfigLib
{
    public interface ISetting
    {
        string YamlCode { get; }
        JToken Value { get; }
        void AssignSettingValue(object target);
    }

    public interface IConfig
    {
        void AssignSettingsValues(object target);
        void ReadFromFile();
    }

    public class FileSetting : ISetting
    {
        public string YamlCode { get; init; }
        public JToken Value { get; set; }

        /// <summary>Sets the target's property of this name, when it has one.</summary>
        public void AssignSettingValue(object target)
        {
            PropertyInfo property = target.GetType().GetProperty(YamlCode);
            if (property != null && property.CanWrite) property.SetValue(target, Value.ToObject(property.PropertyType));
        }
    }

    public class ConfigFile : IConfig
    {
        private readonly string path;
        public Dictionary<string, FileSetting> Settings { get; } = new();

        public ConfigFile(string path)
        {
            this.path = path;
            ReadFromFile();
        }

        public void ReadFromFile()
        {
            Settings.Clear();
            if (!File.Exists(path)) return;
            foreach (var (key, value) in JObject.Parse(File.ReadAllText(path))) Settings[key] = new FileSetting { YamlCode = key, Value = value };
        }

        public void AssignSettingsValues(object target)
        {
            foreach (FileSetting setting in Settings.Values) setting.AssignSettingValue(target);
        }

        /// <summary>What an edit in ConfigLib's window does: the file gets the new value.</summary>
        public FileSetting Set(string code, JToken value)
        {
            JObject json = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
            json[code] = value;
            File.WriteAllText(path, json.ToString());
            return Settings[code] = new FileSetting { YamlCode = code, Value = value };
        }
    }

    public class ConfigLibModSystem : ModSystem
    {
        private readonly Dictionary<string, ConfigFile> configs = new();
        private ICoreAPI api;

        public event Action<string, IConfig, ISetting> SettingChanged;
        public event Action ConfigsLoaded;

        public IConfig GetConfig(string domain) => configs.GetValueOrDefault(domain);

        public override void AssetsLoaded(ICoreAPI api)
        {
            this.api = api;
            foreach (var (location, patches) in api.Assets.GetMany<JObject>(api.Logger, "config"))
            {
                if (!location.Path.EndsWith("configlib-patches.json")) continue;
                configs[location.Domain] = new ConfigFile(Path.Combine(api.GetOrCreateDataPath("ModConfig"), (string)patches["file"]));
            }
        }

        /// <summary>Once the game runs, every mod hears that the configs are loaded.</summary>
        public override void StartServerSide(ICoreServerAPI api) => api.Event.ServerRunPhase(EnumServerRunPhase.RunGame, () => ConfigsLoaded?.Invoke());

        /// <summary>A player edits a setting in ConfigLib's window: the file is written and the mods hear of it.</summary>
        public void ChangeSetting(string domain, string code, JToken value)
        {
            ConfigFile config = configs[domain];
            SettingChanged?.Invoke(domain, config, config.Set(code, value));
        }
    }
}
