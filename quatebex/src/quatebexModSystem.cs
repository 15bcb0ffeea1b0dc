/*
 * Mod entry point. On both sides it registers the block, item and block entity classes. On the
 * server it loads the config and the saved list of casket base positions, then hooks player join,
 * death and respawn. On death it picks a free spot near the player, places a random tombstone
 * there, and moves the player's inventories and armour into the tombstone's graveBE. The chosen
 * spot is stored per player UID, so on respawn the player can be teleported to just above the
 * nearest recorded casket base. Instance is set at server start and used by casketblock to save
 * the list.
 */
using quatebex.src;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace quatebex
{
    public class quatebexModSystem : ModSystem
    {
        private ICoreAPI api;
        private ICoreServerAPI sapi;
        // Per-player deaths 
        private Dictionary<string, BlockPos> lastDeathPos = new();

        /// <summary>
        /// Used as the reference block when testing which spots a grave may replace, and as the
        /// fallback tombstone.
        /// </summary>
        private Block graveB;

        /// <summary>
        /// Set only in StartServerSide, so SaveCasketList can be reached through it only on the
        /// server.
        /// </summary>
        public static quatebexModSystem Instance;

        public GravesConfig Config;

        // This grants access to the api at startup
        public override void Start(ICoreAPI api)
        {
            // Start runs on both client and server, so every registration below exists on both
            // sides.
            this.api = api;
            base.Start(api);

            api.RegisterBlockClass(Mod.Info.ModID + ".casketblockdecor", typeof(casketblockdecor));
            api.RegisterItemClass(Mod.Info.ModID + ".casketitemdecor", typeof(casketitemdecor));

            api.RegisterBlockClass(Mod.Info.ModID + ".casketblock", typeof(casketblock));
            api.RegisterItemClass(Mod.Info.ModID + ".casketitem", typeof(casketitem));

            api.RegisterBlockEntityClass(Mod.Info.ModID + ".graveBE", typeof(BlockEntities.graveBE));
            api.RegisterBlockClass(Mod.Info.ModID + ".graveB", typeof(Blocks.graveB));
        }
        private string CasketFilePath(ICoreServerAPI sapi)
        {
            // The casket list is kept under the server's "world" data folder, and the folder is
            // created if it is missing.
            string dataPath = sapi.GetOrCreateDataPath("world");
            Directory.CreateDirectory(dataPath);
            return Path.Combine(dataPath, "quatebex-caskets.json");
        }
        public override void StartServerSide(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
            Instance = this;


            LoadConfig(sapi);

            string path = CasketFilePath(sapi);
            if (File.Exists(path))
            {
                // The deserialized list replaces casketblock's static list directly.
                casketblock.AllCasketBases =
                    JsonConvert.DeserializeObject<List<BlockPos>>(File.ReadAllText(path));
            }
            else
            {
                casketblock.AllCasketBases = new List<BlockPos>();
            }

            sapi.Event.PlayerRespawn += OnPlayerRespawn;
            sapi.Event.PlayerDeath += OnPlayerDeath;
            sapi.Event.PlayerJoin += OnPlayerJoin;

            // The granite tombstone is looked up once here. The grave search and the tombstone
            // fallback both rely on it.
            graveB = sapi.World.BlockAccessor.GetBlock(
                new AssetLocation("quatebex:tombstone-granite")
            );

            if (!Config.EnableTombstones)
            {
                sapi.Logger.Notification("[QuateBex] Tombstone system disabled via config.");
            }          
        }
        public override void StartClientSide(ICoreClientAPI api)
        {
            
        }
        public void SaveCasketList()
        {
            // The entire list is serialized and overwrites the file on every call.
            string path = CasketFilePath(sapi);
            string json = JsonConvert.SerializeObject(
                casketblock.AllCasketBases, // your List<BlockPos>
                Formatting.Indented             // optional: makes it readable
            );
            File.WriteAllText(path, json);
        }
        // Player joined — keep inventory set to true
        private void OnPlayerJoin(IServerPlayer player)
        {
            // The keepContents flag is set only while tombstones are enabled.
            if (!Config.EnableTombstones) return;

            ITreeAttribute playerAttr = player.Entity.Properties.Server.Attributes;

            if (playerAttr == null)
            {
                // If the entity's server attributes tree is missing, a new one is created and
                // attached before the flag is written.
                playerAttr = new TreeAttribute();
                player.Entity.Properties.Server.Attributes = playerAttr;
            }

            playerAttr.SetBool("keepContents", true);
        }

        private void OnPlayerDeath(IServerPlayer player, DamageSource damageSource)
        {

            // The spot is computed and stored before the config check. Respawning at a casket
            // therefore still works with tombstones turned off.
            BlockPos gravespot = DetermineGraveSpot(player);
            lastDeathPos[player.PlayerUID] = gravespot.Copy();
            if (!Config.EnableTombstones)
                return;

            // Any snow layer is cleared first. The block at the spot is then broken with the
            // player as breaker, and the tombstone is set in its place.
            ClearSnowAt(gravespot);

            sapi.World.BlockAccessor.BreakBlock(gravespot, player, 1.0f);

            Block tombstone = GetRandomTombstone();
            sapi.World.BlockAccessor.SetBlock(tombstone.BlockId, gravespot);

            // If the chosen tombstone has no graveBE, no items are moved and the player keeps
            // them.
            if (sapi.World.BlockAccessor.GetBlockEntity(gravespot) is not BlockEntities.graveBE be)
                return;

            PlaceItemsInGrave(player, be);
        }
        private void PlaceItemsInGrave(IServerPlayer player, BlockEntities.graveBE be)
        {
            var inv = player.InventoryManager;

            // Normal inventories
            List<IInventory> inventories = new()
            {
                inv.GetHotbarInventory(),
                inv.GetOwnInventory("inventory"),
                inv.GetOwnInventory("backpack"),
                inv.GetOwnInventory("crafting"),
                inv.GetOwnInventory("mouse")
            };

            foreach (var inventory in inventories)
            {
                // An inventory that the manager does not return is skipped.
                if (inventory == null) continue;

                foreach (var slot in inventory)
                {
                    if (!slot.Empty)
                    {
                        // TakeOutWhole empties the slot. The stack is then held only by the grave.
                        ItemStack taken = slot.TakeOutWhole();
                        if (taken != null) be.Items.Add(taken);
                    }
                }
            }

            // Armour: only take armour slots
            var armor = inv.GetOwnInventory("character");
            if (armor != null)
            {
                foreach (var slot in armor)
                {
                    // From the character inventory, only stacks whose item path starts with
                    // "armor-" are taken. Other worn items stay with the player.
                    if (!slot.Empty && slot.Itemstack.Item.Code.Path.StartsWith("armor-"))
                    {
                        ItemStack taken = slot.TakeOutWhole();
                        if (taken != null) be.Items.Add(taken);
                    }
                }
            }

            // Marks the grave for saving with its new contents. The false argument requests no
            // client redraw.
            be.MarkDirty(false);
        }
        private BlockPos DetermineGraveSpot(IServerPlayer player)
        {
            // The search starts where the player's fall began, if that is recorded, and otherwise
            // at the current position.
            BlockPos pos = player.Entity.PositionBeforeFalling?.AsBlockPos
                ?? player.Entity.Pos.AsBlockPos;

            int maxSearchRadius = 4;

            IBlockAccessor acc = sapi.World.BlockAccessor;

            // 6-neighbour BFS
            Queue<BlockPos> queue = new();
            HashSet<BlockPos> visited = new();

            queue.Enqueue(pos);
            visited.Add(pos.Copy());

            while (queue.Count > 0)
            {
                BlockPos cur = queue.Dequeue();

                // Positions are tested in breadth-first order across the six faces. The first one
                // whose block the grave can replace is returned, so spots fewer steps away win.
                if (acc.GetBlock(cur).IsReplacableBy(graveB))
                    return cur;

                foreach (BlockFacing face in BlockFacing.ALLFACES)
                {
                    BlockPos next = cur.AddCopy(face);

                    
                    // Neighbours are limited to a distance of 4 from the start. (0,4,0) is
                    // allowed, but (3,3,0), at about 4.24, is not.
                    if (!visited.Contains(next) &&
                        pos.DistanceTo(next) <= maxSearchRadius)
                    {
                        visited.Add(next);
                        queue.Enqueue(next);
                    }
                }
            }

            // Fallback
            return pos;
        }

        private Block GetRandomTombstone()
        {
            // Every block whose path starts with "tombstone-" is a candidate, and one is picked
            // uniformly at random.
            List<Block> tombstones = sapi.World.Blocks
                .Where(b => b.Code != null && b.Code.Path.StartsWith("tombstone-"))
                .ToList();

            if (tombstones.Count == 0)
                return graveB;

            return tombstones[sapi.World.Rand.Next(tombstones.Count)];
        }

        private void OnPlayerRespawn(IServerPlayer player)
        {
            if (!lastDeathPos.TryGetValue(player.PlayerUID, out BlockPos deathPos))
                return;

            // The entry is removed so that only the first respawn after a death is redirected.
            lastDeathPos.Remove(player.PlayerUID);

           
            BlockPos closestCasket = null;
            double closestDistance = double.MaxValue;

            foreach (var casketBase in casketblock.AllCasketBases)
            {
                double dist = casketBase.DistanceTo(deathPos);

                // Only bases within 10000 blocks count. The strict less-than keeps the first base
                // found when two are equally close.
                if (dist <= 10000 && dist < closestDistance)
                {
                    closestDistance = dist;
                    closestCasket = casketBase;
                }
            }

            // No valid casket — natural respawn
            if (closestCasket == null)
                return;

            // The player lands one block above the base.
            var spawnPos = new BlockPos(
                closestCasket.X,
                closestCasket.Y + 1,
                closestCasket.Z
            );

            player.Entity.TeleportTo(
                spawnPos.X,
                spawnPos.Y,
                spawnPos.Z
            );
        }

        private void ClearSnowAt(BlockPos pos)
        {
            // Only a snow layer is removed. Any other block is left for the following BreakBlock
            // call.
            if (sapi.World.BlockAccessor.GetBlock(pos) is BlockSnowLayer)
            {
                sapi.World.BlockAccessor.SetBlock(0, pos);
            }
        }

        private void LoadConfig(ICoreServerAPI sapi)
        {
            string cfgDir = Path.Combine(sapi.GetOrCreateDataPath("ModConfig"), "QuateBex");
            Directory.CreateDirectory(cfgDir);

            string cfgFile = Path.Combine(cfgDir, "quatebex.json");

            // On first run, a default config is written to disk and used.
            if (!File.Exists(cfgFile))
            {
                Config = new GravesConfig();
                File.WriteAllText(cfgFile, JsonConvert.SerializeObject(Config, Formatting.Indented));
                sapi.Logger.Notification("[QuateBex] Created default config file.");
                return;
            }

            try
            {
                string json = File.ReadAllText(cfgFile);
                // A file that deserializes to null, or that throws while being read, falls back to
                // the defaults and is not rewritten.
                Config = JsonConvert.DeserializeObject<GravesConfig>(json) ?? new GravesConfig();
            }
            catch
            {
                sapi.Logger.Error("[QuateBex] Failed to read config, using defaults.");
                Config = new GravesConfig();
            }
        }

        public class GravesConfig
        {
            /// <summary>
            /// Tombstones are on unless the config file sets this to false.
            /// </summary>
            public bool EnableTombstones { get; set; } = true;
        }
        private Dictionary<string, ItemStack[]> savedHotbars = new();
    }
}
