// Stand-in for the host game's engine: one side's world, its registered blocks and items, and its blocks in place.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace GameApi.Host
{
    public class World : IClientWorldAccessor
    {
        public CoreApi Api { get; }
        ICoreAPI IWorldAccessor.Api => Api;
        public EnumAppSide Side => Api.Side;
        public ILogger Logger => Api.Logger;
        public BlockAccessor BlockAccessor { get; }
        IBlockAccessor IWorldAccessor.BlockAccessor => BlockAccessor;
        public List<GridRecipe> GridRecipes { get; } = new();
        public long ElapsedMilliseconds { get; set; }
        public List<IPlayer> Players { get; } = new();
        public IPlayer[] AllOnlinePlayers => Players.ToArray();
        public IClientPlayer Player => Api.Host.Player;
        public IPlayer[] AllPlayers => Api.Host.Server.World.AllOnlinePlayers;
        public IList<Block> Blocks { get; } = new List<Block>();
        public IList<Item> Items { get; } = new List<Item>();
        public Random Rand { get; } = new Random(1);
        public bool EntityDebugMode { get; set; }
        public int SeaLevel => 110;
        public int Seed => Api.Host.WorldSeed;
        private readonly Dictionary<(int, int), MapChunk> mapChunks = new();
        public MapChunk GetMapChunk(int chunkX, int chunkZ) =>
            mapChunks.TryGetValue((chunkX, chunkZ), out MapChunk chunk) ? chunk : mapChunks[(chunkX, chunkZ)] = new MapChunk();
        public ITreeAttribute Config => Api.Host.WorldConfig;
        public IGameCalendar Calendar { get; }
        public EntityPos DefaultSpawnPosition { get; } = new();
        public Dictionary<long, Entity> LoadedEntities { get; } = new();
        public Dictionary<string, EntityProperties> EntityTypes { get; } = new();
        public Vintagestory.Server.EntityTagRegistry EntityTagRegistry { get; } = new();
        private long nextEntityId = 100;
        public List<(AssetLocation Sound, Vec3d Position)> SoundsPlayed { get; } = new();
        public List<EntityItem> ItemEntities { get; } = new();

        public World(CoreApi api)
        {
            Api = api;
            BlockAccessor = new BlockAccessor(this);
            Calendar = new Calendar(this);
            EntityTagRegistry.Logger = api.Logger;
            Register(new Block { Code = new AssetLocation("air"), BlockMaterial = EnumBlockMaterial.Air, Replaceable = 9999 });
        }

        /// <summary>Gives a block or item its id in this world and loads it, as the engine does with the assets.</summary>
        public T Register<T>(T collectible) where T : CollectibleObject
        {
            if (collectible is Block block) { block.Id = Blocks.Count; Blocks.Add(block); }
            else { collectible.Id = Items.Count + 1; Items.Add(collectible as Item); }
            collectible.OnLoaded(Api);
            return collectible;
        }

        public Block GetBlock(AssetLocation code) => Blocks.FirstOrDefault(b => b.Code == code);
        public Item GetItem(AssetLocation code) => Items.FirstOrDefault(i => i.Code == code);
        public Item[] SearchItems(AssetLocation wildcard) => Items.Where(i => i?.Code != null && i.WildCardMatch(wildcard)).ToArray();
        public Block[] SearchBlocks(AssetLocation wildcard) => Blocks.Where(b => b?.Code != null && b.WildCardMatch(wildcard)).ToArray();
        public IPlayer PlayerByUid(string playerUid) => Players.FirstOrDefault(p => p.PlayerUID == playerUid);

        public IPlayer NearestPlayer(double x, double y, double z) =>
            Players.Where(p => p.Entity != null).OrderBy(p => p.Entity.Pos.SquareDistanceTo(x, y, z)).FirstOrDefault();

        /// <summary>Adds the entity to this world; the server's creatures appear on the client too, as the client's own entity.</summary>
        public void SpawnEntity(Entity entity)
        {
            if (entity.EntityId == 0) entity.EntityId = nextEntityId++;
            entity.World = this;
            entity.Api = Api;
            LoadedEntities[entity.EntityId] = entity;
            World client = Side == EnumAppSide.Server && entity is not EntityPlayer ? Api.Host.Client?.World : null;
            if (client != null && entity.Properties != null && client.EntityTypes.ContainsKey(entity.Properties.Code.ToString()))
            {
                Entity copy = client.CreateEntity(entity.Properties.Code.ToString(), entity.Pos.XYZ);
                copy.EntityId = entity.EntityId;
                copy.Pos.SetFrom(entity.Pos);
                copy.WatchedAttributes.CopyChangedFrom(entity.WatchedAttributes);
                client.LoadedEntities[copy.EntityId] = copy;
                client.Api.Event.FireEntitySpawn(copy);
            }
        }

        /// <summary>Removes a dead or despawned entity, and its client copy; on the server a death is passed to the death listeners.</summary>
        public void Despawn(Entity entity, EnumDespawnReason reason, DamageSource damageSource)
        {
            LoadedEntities.Remove(entity.EntityId);
            var data = new EntityDespawnData { Reason = reason, DamageSourceForDeath = damageSource };
            entity.OnEntityDespawn(data);
            if (Side != EnumAppSide.Server) return;
            if (reason == EnumDespawnReason.Death && Api.Event is EventApi events) events.FireEntityDeath(entity, damageSource);
            World client = Api.Host.Client?.World;
            if (client != null && client.LoadedEntities.TryGetValue(entity.EntityId, out Entity copy) && copy != entity)
            {
                if (reason == EnumDespawnReason.Death) foreach (EntityBehavior behavior in copy.SidedBehaviors.ToArray()) behavior.OnEntityDeath(damageSource);
                copy.Alive = entity.Alive;
                client.LoadedEntities.Remove(copy.EntityId);
                copy.OnEntityDespawn(data);
                client.Api.Event.FireEntityDespawn(copy, data);
            }
        }

        /// <summary>The client's copies of the server's creatures take their position and watched attributes.</summary>
        public void SyncEntitiesToClient()
        {
            World client = Api.Host.Client?.World;
            if (client == null) return;
            foreach (Entity entity in LoadedEntities.Values.ToArray())
            {
                if (entity is EntityPlayer || !client.LoadedEntities.TryGetValue(entity.EntityId, out Entity copy) || copy == entity) continue;
                copy.Pos.SetFrom(entity.Pos);
                copy.Alive = entity.Alive;
                copy.WatchedAttributes.CopyChangedFrom(entity.WatchedAttributes);
            }
        }

        /// <summary>A creature of a loaded entity type, with its spawn origin, not yet in the world.</summary>
        public Entity CreateEntity(string typeCode, Vec3d pos, string origin = null)
        {
            EntityProperties type = EntityTypes[new AssetLocation(typeCode).ToString()];
            var entity = new EntityAgent { Code = type.Code, Properties = type, World = this, Api = Api, Tags = type.Tags };
            entity.Pos.SetPos(pos);
            if (origin != null) entity.Attributes.SetString("origin", origin);
            AddBehaviors(entity, type);
            return entity;
        }

        /// <summary>The entity gets this side's behaviors that its type names.</summary>
        public void AddBehaviors(Entity entity, EntityProperties type)
        {
            foreach (JsonObject behaviorJson in Side == EnumAppSide.Server ? type.ServerBehaviors : type.ClientBehaviors)
            {
                if (!Api.Host.Classes.EntityBehaviors.TryGetValue(behaviorJson["code"].AsString(), out Type behaviorType)) continue;
                var behavior = (EntityBehavior)Activator.CreateInstance(behaviorType, entity);
                entity.AddBehavior(behavior);
                behavior.Initialize(type, behaviorJson);
            }
        }

        /// <summary>Plays nothing; the sound and where it was played are kept.</summary>
        public void PlaySoundAt(AssetLocation location, Entity atEntity, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) =>
            SoundsPlayed.Add((location, atEntity.Pos?.XYZ));
        public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) =>
            SoundsPlayed.Add((location, new Vec3d(pos.X + 0.5, pos.Y + 0.5 + yOffset, pos.Z + 0.5)));

        public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
        {
            var entity = new EntityItem { Api = Api, World = this, Itemstack = itemstack, Code = new AssetLocation("item") };
            entity.Pos.SetPos(position);
            ItemEntities.Add(entity);
            return entity;
        }

        public long RegisterCallback(Action<float> onTimePassed, int millisecondDelay) => Api.Event.RegisterCallback(onTimePassed, millisecondDelay);

        /// <summary>Draws nothing: the blocks and colours last sent to each player's slot are kept.</summary>
        public Dictionary<(string PlayerUid, int SlotId), (List<BlockPos> Blocks, List<int> Colors)> Highlights { get; } = new();

        public void HighlightBlocks(IPlayer player, int slotId, List<BlockPos> blocks, List<int> colors, EnumHighlightBlocksMode mode = EnumHighlightBlocksMode.Absolute, EnumHighlightShape shape = EnumHighlightShape.Arbitrary, float scale = 1) =>
            Highlights[(player.PlayerUID, slotId)] = (blocks, colors);

        public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) =>
            SoundsPlayed.Add((location, new Vec3d(posx, posy, posz)));

        public void SpawnParticles(float quantity, int color, Vec3d minPos, Vec3d maxPos, Vec3f minVelocity, Vec3f maxVelocity, float lifeLength, float gravityEffect, float scale = 1, EnumParticleModel model = EnumParticleModel.Quad, IPlayer dualCallByPlayer = null) { }

        /// <summary>Plays nothing: the sound keeps its state.</summary>
        public ILoadedSound LoadSound(SoundParams sound) => new LoadedSound(sound);

        /// <summary>Nothing is drawn: only the bursts asked for are counted.</summary>
        public int ParticlesSpawned { get; private set; }
        public void SpawnParticles(SimpleParticleProperties particlePropertiesProvider, IPlayer dualCallByPlayer = null) => ParticlesSpawned++;
        public void SpawnCubeParticles(BlockPos blockPos, Vec3d pos, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null) { }
    }

    /// <summary>The blocks placed in a world, with their block entities, kept in memory.</summary>
    public class BlockAccessor : IBlockAccessor
    {
        private readonly World world;
        private readonly Dictionary<BlockPos, int> blocks = new();
        private readonly Dictionary<BlockPos, BlockEntity> blockEntities = new();
        private readonly Dictionary<(int X, int Z), SortedSet<int>> columns = new();

        public BlockAccessor(World world) { this.world = world; }

        public int MapSizeX => 1024000;
        public int MapSizeY => 256;
        public int MapSizeZ => 1024000;
        public int ChunkSize => 32;

        /// <summary>The climate is the same everywhere: the temperature the host (or a test) sets.</summary>
        public ClimateCondition GetClimateAt(BlockPos pos, EnumGetClimateMode mode = EnumGetClimateMode.NowValues, double totalDays = 0) =>
            new() { Temperature = world.Api.Host.Temperature, Rainfall = world.Api.Host.Rainfall, WorldgenRainfall = 0.5f, Fertility = 0.5f, ForestDensity = 0.5f };

        /// <summary>The height of the highest block in the column, 0 where there is none.</summary>
        public int GetRainMapHeightAt(int posX, int posZ) => columns.TryGetValue((posX, posZ), out var ys) && ys.Count > 0 ? ys.Max : 0;

        /// <summary>The positions the client has re-tessellated, in order, as its renderer would redraw them.</summary>
        public List<BlockPos> Retesselated { get; } = new();

        /// <summary>The client re-tessellates the block; the server passes the mark on to the client.</summary>
        public void MarkBlockDirty(BlockPos pos, IPlayer skipPlayer = null)
        {
            if (world.Side == EnumAppSide.Server) { world.Api.Host.Client?.World.BlockAccessor.MarkBlockDirty(pos); return; }
            Retesselated.Add(pos.Copy());
            MeshData mesh = new(24);
            int[] light = new int[4];
            GetBlock(pos).OnJsonTesselation(ref mesh, ref light, pos, null, 0);
        }

        public int GetBlockId(BlockPos pos) => GetBlock(pos).Id;
        /// <summary>The wind is still here.</summary>
        public Vec3d GetWindSpeedAt(BlockPos pos) => new();
        public Block GetBlock(BlockPos pos) => world.Blocks[blocks.TryGetValue(pos, out int id) ? id : 0];
        public Block GetBlock(BlockPos pos, int layer) => GetBlock(pos);
        public Block GetBlock(AssetLocation code) => world.GetBlock(code);

        /// <summary>A view of the chunk: the loaded entities standing in it; null while its column is not loaded.</summary>
        public IWorldChunk GetChunk(int chunkX, int chunkY, int chunkZ)
        {
            if (unloadedColumns.Contains((chunkX, chunkZ))) return null;
            Entity[] inChunk = world.LoadedEntities.Values.Where(e => (int)Math.Floor(e.Pos.X / ChunkSize) == chunkX
                && (int)Math.Floor(e.Pos.Y / ChunkSize) == chunkY && (int)Math.Floor(e.Pos.Z / ChunkSize) == chunkZ).ToArray();
            return new Chunk { Entities = inChunk, EntitiesCount = inChunk.Length };
        }

        private class Chunk : IWorldChunk
        {
            public Entity[] Entities { get; init; }
            public int EntitiesCount { get; init; }
        }

        /// <summary>The light is the same everywhere: the level the host (or a test) sets.</summary>
        public int GetLightLevel(int x, int y, int z, EnumLightLevelType type) => world.Api.Host.LightLevel;
        public Block GetBlockRaw(int x, int y, int z, int layer = 0) => GetBlock(new BlockPos(x, y, z));
        public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1) => GetBlock(pos).OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);

        /// <summary>Places a block; the old block entity is removed, and one of the new block's entity class is created.</summary>
        public void SetBlock(int blockId, BlockPos pos) => SetBlock(blockId, pos, null);

        /// <summary>As above, placed from a stack: the block hears of the stack once its entity exists.</summary>
        public void SetBlock(int blockId, BlockPos pos, ItemStack byItemstack)
        {
            pos = pos.Copy();
            Block old = GetBlock(pos);
            if (world.Side == EnumAppSide.Server && old.Id != blockId) old.OnBlockRemoved(world, pos);
            RemoveBlockEntity(pos);
            SetBlockRaw(blockId, pos);
            Block block = world.Blocks[blockId];
            // The server's change reaches the client world, which tessellates the block.
            World client = world.Side == EnumAppSide.Server ? world.Api.Host.Client?.World : null;
            Block clientBlock = client?.GetBlock(block.Code);
            if (clientBlock != null)
            {
                client.BlockAccessor.SetBlock(clientBlock.Id, pos);
                client.BlockAccessor.MarkBlockDirty(pos);
            }
            if (world.Side == EnumAppSide.Server) foreach (BlockFacing facing in BlockFacing.ALLFACES) GetBlock(pos.AddCopy(facing)).OnNeighbourBlockChange(world, pos.AddCopy(facing), pos);
            if (block.EntityClass != null)
            {
                var blockEntity = (BlockEntity)Activator.CreateInstance(world.Api.Host.Classes.BlockEntities[block.EntityClass]);
                blockEntity.Pos = pos;
                blockEntity.Block = block;
                blockEntities[pos] = blockEntity;
                blockEntity.Initialize(world.Api);
            }
            if (world.Side == EnumAppSide.Server) block.OnBlockPlaced(world, pos, byItemstack);
        }

        /// <summary>Sets a block as world generation does: no block entity, no placement, nothing passed on.</summary>
        public void SetBlockRaw(int blockId, BlockPos pos)
        {
            pos = pos.Copy();
            blocks[pos] = blockId;
            if (!columns.TryGetValue((pos.X, pos.Z), out var ys)) columns[(pos.X, pos.Z)] = ys = new SortedSet<int>();
            if (blockId == 0) ys.Remove(pos.Y); else ys.Add(pos.Y);
        }

        public void RemoveBlockEntity(BlockPos pos)
        {
            if (blockEntities.Remove(pos, out BlockEntity old)) old.OnBlockRemoved();
            if (world.Side == EnumAppSide.Server) world.Api.Host.Client?.World.BlockAccessor.RemoveBlockEntity(pos);
        }

        /// <summary>Changes the block but keeps its block entity, which then belongs to the new block.</summary>
        public void ExchangeBlock(int blockId, BlockPos pos)
        {
            pos = pos.Copy();
            SetBlockRaw(blockId, pos);
            Block block = world.Blocks[blockId];
            if (blockEntities.TryGetValue(pos, out BlockEntity blockEntity)) blockEntity.Block = block;
            World client = world.Side == EnumAppSide.Server ? world.Api.Host.Client?.World : null;
            Block clientBlock = client?.GetBlock(block.Code);
            if (clientBlock != null) client.BlockAccessor.ExchangeBlock(clientBlock.Id, pos);
        }

        public void MarkBlockEntityDirty(BlockPos pos) => SyncBlockEntityToClient(pos);

        /// <summary>The client's block entity at pos reads the server's one's tree attributes.</summary>
        public void SyncBlockEntityToClient(BlockPos pos)
        {
            World client = world.Api.Host.Client?.World;
            BlockEntity serverEntity = GetBlockEntity(pos), clientEntity = client?.BlockAccessor.GetBlockEntity(pos);
            if (serverEntity == null || clientEntity == null || clientEntity == serverEntity) return;
            var tree = new TreeAttribute();
            serverEntity.ToTreeAttributes(tree);
            clientEntity.FromTreeAttributes(tree, client);
        }

        private readonly HashSet<(int, int)> unloadedColumns = new();
        private readonly Dictionary<BlockPos, TreeAttribute> unloadedBlockEntities = new();

        public IWorldChunk GetChunkAtBlockPos(BlockPos pos) =>
            GetChunk((int)Math.Floor(pos.X / 32.0), (int)Math.Floor(pos.Y / 32.0), (int)Math.Floor(pos.Z / 32.0));

        private static (int, int) ColumnOf(BlockPos pos) => ((int)Math.Floor(pos.X / 32.0), (int)Math.Floor(pos.Z / 32.0));

        /// <summary>The column's block entities hear they unload, are saved and removed; its blocks stay, but it counts as not loaded.</summary>
        public void UnloadChunkColumn(int chunkX, int chunkZ)
        {
            unloadedColumns.Add((chunkX, chunkZ));
            foreach (var (pos, blockEntity) in blockEntities.Where(b => ColumnOf(b.Key) == (chunkX, chunkZ)).ToArray())
            {
                blockEntity.OnBlockUnloaded();
                var tree = new TreeAttribute();
                blockEntity.ToTreeAttributes(tree);
                unloadedBlockEntities[pos] = tree;
                blockEntities.Remove(pos);
            }
        }

        /// <summary>The column is loaded again: its block entities come back from what was saved, then are initialized.</summary>
        public void LoadChunkColumn(int chunkX, int chunkZ)
        {
            if (!unloadedColumns.Remove((chunkX, chunkZ))) return;
            foreach (var (pos, tree) in unloadedBlockEntities.Where(b => ColumnOf(b.Key) == (chunkX, chunkZ)).ToArray())
            {
                unloadedBlockEntities.Remove(pos);
                Block block = GetBlock(pos);
                if (block.EntityClass == null) continue;
                var blockEntity = (BlockEntity)Activator.CreateInstance(world.Api.Host.Classes.BlockEntities[block.EntityClass]);
                blockEntity.Pos = pos;
                blockEntity.Block = block;
                blockEntity.FromTreeAttributes(tree, world);
                blockEntities[pos] = blockEntity;
                blockEntity.Initialize(world.Api);
            }
        }

        public BlockEntity GetBlockEntity(BlockPos pos) => blockEntities.GetValueOrDefault(pos);
        public T GetBlockEntity<T>(BlockPos pos) where T : BlockEntity => GetBlockEntity(pos) as T;
    }

    /// <summary>Class names the assets refer to, the host's own and those the parts register.</summary>
    public class ClassRegistry
    {
        public Dictionary<string, Type> Blocks { get; } = new();
        public Dictionary<string, Type> BlockEntities { get; } = new();
        public Dictionary<string, Type> Items { get; } = new();
        public Dictionary<string, Type> EntityBehaviors { get; } = new();
        public Dictionary<string, Type> BlockBehaviors { get; } = new();
        public Dictionary<string, Type> BlockEntityBehaviors { get; } = new();
    }
}
