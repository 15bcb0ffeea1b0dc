// Stand-in for the host game's engine: the mods' asset files, their lang entries, and blocks and items built from their JSON.
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GameApi.Host
{
    public class Asset : IAsset
    {
        public AssetLocation Location { get; init; }
        public string FilePath { get; init; }
        public byte[] Data => File.ReadAllBytes(FilePath);
        public string ToText() => File.ReadAllText(FilePath);
        public T ToObject<T>(Newtonsoft.Json.JsonSerializerSettings settings = null) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(ToText(), settings);
    }

    public class AssetManager : IAssetManager
    {
        /// <summary>Every asset file of every mod, by "domain:path".</summary>
        public Dictionary<AssetLocation, string> Files { get; } = new();

        public AssetManager(IEnumerable<Mod> mods)
        {
            foreach (Mod mod in mods.Where(m => m.FolderPath != null))
            {
                string root = Path.Combine(mod.FolderPath, "assets");
                if (!Directory.Exists(root)) continue;
                foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                {
                    string[] parts = Path.GetRelativePath(root, file).Replace('\\', '/').Split('/', 2);
                    if (parts.Length == 2) Files[new AssetLocation(parts[0], parts[1])] = file;
                }
            }
            foreach (var (loc, file) in Files.Where(f => f.Key.Path == "lang/en.json"))
            {
                foreach (var (key, text) in JObject.Parse(File.ReadAllText(file)))
                {
                    Lang.Entries[key.Contains(':') ? key : loc.Domain + ":" + key] = (string)text;
                }
            }
        }

        public bool Exists(AssetLocation loc) => Files.ContainsKey(loc);
        public IAsset TryGet(AssetLocation location, bool loadAsset = true) => Files.TryGetValue(location, out string file) ? new Asset { Location = location, FilePath = file } : null;
        /// <summary>Every file in the category's folder of every mod (or of one domain), read as T.</summary>
        public Dictionary<AssetLocation, T> GetMany<T>(ILogger logger, string category, string domain = null) => Files
            .Where(f => f.Key.Path.StartsWith(category + "/") && (domain == null || f.Key.Domain == domain))
            .ToDictionary(f => f.Key, f => TryGet(f.Key).ToObject<T>());
        public IAsset Get(AssetLocation location) => TryGet(location) ?? throw new FileNotFoundException("No such asset: " + location);

        public IEnumerable<(AssetLocation Location, JObject Json)> JsonIn(string folder) =>
            Files.Where(f => f.Key.Path.StartsWith(folder + "/") && f.Key.Path.EndsWith(".json")).OrderBy(f => f.Key.ToString())
                .Select(f => (f.Key, ApplyPatches(f.Key, JObject.Parse(File.ReadAllText(f.Value)))));

        /// <summary>Creates the world's blocks and items from the mods' blocktypes and itemtypes, one per variant.</summary>
        public void LoadCollectibles(World world, ClassRegistry classes)
        {
            foreach (var (loc, json) in JsonIn("blocktypes")) Build<Block>(world, loc.Domain, json, classes.Blocks, classes);
            foreach (var (loc, json) in JsonIn("itemtypes")) Build<Item>(world, loc.Domain, json, classes.Items, classes);
        }

        /// <summary>Puts the mods' grid recipes into the world's, each output resolved to a stack of the world's item or block.</summary>
        public void LoadGridRecipes(World world)
        {
            static CraftingRecipeIngredient Ingredient(JToken json) => new()
            {
                Type = Enum.Parse<EnumItemClass>((string)json["type"] ?? "block", true),
                Code = new AssetLocation((string)json["code"]),
                Quantity = (int?)json["quantity"] ?? 1
            };
            foreach (var (_, json) in JsonIn("recipes/grid"))
            {
                CraftingRecipeIngredient output = Ingredient(json["output"]);
                CollectibleObject collectible = output.Type == EnumItemClass.Block ? world.GetBlock(output.Code) : world.GetItem(output.Code);
                output.ResolvedItemStack = collectible == null ? null : new ItemStack(collectible, output.Quantity);
                world.GridRecipes.Add(new GridRecipe
                {
                    IngredientPattern = (string)json["ingredientPattern"],
                    Ingredients = ((JObject)json["ingredients"]).Properties().ToDictionary(p => p.Name, p => Ingredient(p.Value)),
                    Output = output
                });
            }
        }

        /// <summary>The mods' "add" patches, read once.</summary>
        private List<JToken> patchOps;

        /// <summary>
        /// The mods' patches to other assets: each "add" puts its value at the JSON path of the file it names,
        /// a path ending in "/-" appending to the array there.
        /// </summary>
        private JObject ApplyPatches(AssetLocation file, JObject json)
        {
            // Only add operations are kept; the game's patches also offer others, such as replace
            // and remove, which this stub drops without applying.
            patchOps ??= Files.Where(f => f.Key.Path.StartsWith("patches/")).OrderBy(f => f.Key.ToString())
                .SelectMany(f => JArray.Parse(File.ReadAllText(f.Value))).Where(p => (string)p["op"] == "add").ToList();
            // Each kept patch applies to its named file whatever side or condition fields it has,
            // while the game's patches can be limited by these.
            foreach (JToken patch in patchOps.Where(p => new AssetLocation((string)p["file"]) == file))
            {
                string[] path = ((string)patch["path"]).Trim('/').Split('/');
                JToken node = json;
                // Missing objects or arrays along the path are created here; under JSON Patch (RFC
                // 6902), which the game's patches follow, an add whose parent is missing fails
                // instead.
                foreach (string part in path.SkipLast(1)) node = node[part] ?? (node[part] = path.Last() == "-" && part == path[^2] ? new JArray() : new JObject());
                if (path.Last() == "-") ((JArray)node).Add(patch["value"].DeepClone());
                else node[path.Last()] = patch["value"].DeepClone();
            }
            return json;
        }

        /// <summary>Loads the mods' entitytypes, patched, and registers their tags.</summary>
        public void LoadEntityTypes(World world)
        {
            var entries = JsonIn("entitytypes").ToList();
            // The game's own player type, which the mods patch (e.g. to give the player behaviors).
            var player = new AssetLocation("game", "entitytypes/player.json");
            if (entries.All(e => e.Location != player)) entries.Add((player, ApplyPatches(player, new JObject { ["code"] = "player" })));
            foreach (var (loc, json) in entries)
            {
                var type = new EntityProperties
                {
                    Code = new AssetLocation(loc.Domain, (string)json["code"]),
                    Class = (string)json["class"],
                    Attributes = json["attributes"] == null ? null : new JsonObject(json["attributes"]),
                    Server = json["server"]?.ToObject<EntityServerProperties>()
                };
                type.Tags = world.EntityTagRegistry.Register(json["tags"]?.Select(t => (string)t) ?? Enumerable.Empty<string>());
                type.ClientBehaviors = json["client"]?["behaviors"]?.Select(b => new JsonObject(b)).ToArray() ?? Array.Empty<JsonObject>();
                type.ServerBehaviors = json["server"]?["behaviors"]?.Select(b => new JsonObject(b)).ToArray() ?? Array.Empty<JsonObject>();
                if (json["client"]?["sizeGrowthFactor"] != null) type.Client.SizeGrowthFactor = (float)json["client"]["sizeGrowthFactor"];
                world.EntityTypes[type.Code.ToString()] = type;
            }
        }

        private static void Build<T>(World world, string domain, JObject json, Dictionary<string, Type> classes, ClassRegistry registry) where T : CollectibleObject
        {
            // Every combination of the groups' states becomes one collectible; the game can also
            // narrow them with allowedVariants or skipVariants, which are ignored here.
            var variants = new List<List<(string Group, string State)>> { new() };
            foreach (JToken group in json["variantgroups"] ?? new JArray())
            {
                variants = variants.SelectMany(v => group["states"].Select(state => v.Append(((string)group["code"], (string)state)).ToList())).ToList();
            }
            string className = (string)json["class"];
            Type type = className == null ? typeof(T) : classes[className];
            foreach (var variant in variants)
            {
                var collectible = (T)Activator.CreateInstance(type, true);
                collectible.Code = new AssetLocation(domain, string.Join("-", variant.Select(v => v.State).Prepend((string)json["code"])));
                foreach (var (group, state) in variant) collectible.Variant[group] = state;
                // Only the plain keys are read; the game also resolves per-variant forms such as
                // attributesByType, which this stub ignores.
                collectible.Attributes = json["attributes"] == null ? null : new JsonObject(json["attributes"]);
                collectible.Durability = (int?)json["durability"] ?? 0;
                collectible.ToolTier = (int?)json["tooltier"] ?? (int?)json["toolTier"] ?? 0;
                collectible.MaxStackSize = (int?)json["maxstacksize"] ?? (int?)json["maxStackSize"] ?? 64;
                if (json["tool"] != null) collectible.Tool = Enum.Parse<EnumTool>((string)json["tool"], true);
                collectible.TransitionableProps = json["transitionableProps"]?.ToObject<TransitionableProperties[]>();
                collectible.CombustibleProps = json["combustibleProps"]?.ToObject<CombustibleProperties>();
                collectible.DamagedBy = json["damagedby"]?.Select(s => Enum.Parse<EnumItemDamageSource>((string)s, true)).ToArray();
                if (collectible is Block block)
                {
                    block.EntityClass = (string)json["entityClass"] ?? (string)json["entityclass"];
                    block.Class = className;
                    if (json["blockmaterial"] != null) block.BlockMaterial = Enum.Parse<EnumBlockMaterial>((string)json["blockmaterial"], true);
                    if (json["resistance"] != null) block.Resistance = (float)json["resistance"];
                    if (json["replaceable"] != null) block.Replaceable = (int)json["replaceable"];
                    // Only the singular collisionbox key is read; the game also accepts a
                    // collisionboxes array.
                    if (json.ContainsKey("collisionbox")) block.CollisionBoxes = json["collisionbox"].Type == JTokenType.Null ? null : new[] { json["collisionbox"].ToObject<Cuboidf>() };
                    // Each drop keeps only its type and code, so its stack size stays at the
                    // default of 1; the game also reads a quantity per drop.
                    block.Drops = json["drops"]?.Select(drop => new JsonItemStack
                    {
                        Type = Enum.Parse<EnumItemClass>((string)drop["type"] ?? "block", true),
                        Code = new AssetLocation((string)drop["code"])
                    }).ToArray();
                    block.BlockEntityBehaviors = json["entityBehaviors"]?.Select(b => new JsonObject(b)).ToArray();
                    block.BlockBehaviors = (json["behaviors"] ?? new JArray()).Where(b => registry.BlockBehaviors.ContainsKey((string)b["name"])).Select(b =>
                    {
                        var behavior = (BlockBehavior)Activator.CreateInstance(registry.BlockBehaviors[(string)b["name"]], block);
                        behavior.Initialize(new JsonObject(b["properties"]));
                        return behavior;
                    }).ToArray();
                }
                world.Register(collectible);
            }
        }
    }
}
