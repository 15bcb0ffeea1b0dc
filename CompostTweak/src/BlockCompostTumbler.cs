/*
 * Makes the compost tumbler block keep a companion crank block on one horizontal side and forwards
 * player interactions to its block entity. Placement is refused unless the crank's cell is free,
 * and the crank is created after placement and cleared when the tumbler is broken or removed. The
 * block's "side" variant fixes which neighbour holds the crank. On the client, held rendering uses
 * a transform read from a mod config file, which is reloaded whenever that file's write time
 * changes.
 */
using System;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace CompostTweak;

public class BlockCompostTumbler : Block
{
    /// <summary>
    /// Mirrors the JSON config: translation, rotation in the model's rotation units, and a uniform
    /// scale.
    /// </summary>
    private sealed class HandTransformConfig
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public float RotX { get; set; }
        public float RotY { get; set; }
        public float RotZ { get; set; }
        public float Scale { get; set; }
    }

    private const string HandTransformConfigName = "composttweak-handtransform.json";

    /// <summary>
    /// Cached transform shared by every tumbler instance, starting from the defaults until the
    /// config is first read.
    /// </summary>
    private static ModelTransform handTransform = CreateHandTransform(DefaultHandTransformConfig());
    /// <summary>
    /// Starts at default(DateTime), so the first GetHandTransform call always differs from the
    /// file's time and loads the file.
    /// </summary>
    private static DateTime handTransformLastWrite;

    public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
    {
        base.OnBeforeRender(capi, itemstack, target, ref renderinfo);
        renderinfo.ModelRef = capi.TesselatorManager.GetDefaultBlockMeshRef(this);

        if (IsHandRenderTarget(target))
        {
            // Hands over a clone, so the render info never holds the shared cached instance.
            renderinfo.Transform = GetHandTransform(capi).Clone();
        }
    }

    private static bool IsHandRenderTarget(EnumItemRenderTarget target)
    {
        // First-person hand is matched by the enum value's name instead of a member reference.
        return target == EnumItemRenderTarget.HandTp || target == EnumItemRenderTarget.HandTpOff || target.ToString() == "HandFp";
    }

    /// <summary>
    /// Runs on every held-render frame: it recreates a deleted config from the defaults, then
    /// re-parses only when the file's UTC write time differs from the one last seen.
    /// </summary>
    private static ModelTransform GetHandTransform(ICoreClientAPI capi)
    {
        string configPath = Path.Combine(capi.GetOrCreateDataPath("ModConfig"), HandTransformConfigName);
        if (!File.Exists(configPath))
        {
            capi.StoreModConfig(DefaultHandTransformConfig(), HandTransformConfigName);
        }

        DateTime lastWrite = File.GetLastWriteTimeUtc(configPath);
        if (lastWrite != handTransformLastWrite)
        {
            // Stored before parsing, so a broken file is not retried each frame until it is
            // written again.
            handTransformLastWrite = lastWrite;
            // A file that yields null falls back to the defaults instead of leaving a null
            // transform; one that fails to parse keeps the transform in use, or the defaults.
            try { handTransform = CreateHandTransform(capi.LoadModConfig<HandTransformConfig>(HandTransformConfigName) ?? DefaultHandTransformConfig()); }
            catch (Exception) { handTransform ??= CreateHandTransform(DefaultHandTransformConfig()); }
        }

        return handTransform;
    }

    private static ModelTransform CreateHandTransform(HandTransformConfig config)
    {
        // Origin stays at the block centre, so rotation and scale pivot there whatever the config
        // says.
        return new ModelTransform
        {
            Translation = new Vec3f(config.X, config.Y, config.Z),
            Rotation = new Vec3f(config.RotX, config.RotY, config.RotZ),
            Origin = new Vec3f(0.5f, 0.5f, 0.5f),
            Scale = config.Scale
        };
    }

    private static HandTransformConfig DefaultHandTransformConfig()
    {
        return new HandTransformConfig
        {
            X = -1.8f,
            Y = 0.2f,
            Z = 0.2f,
            RotX = 12f,
            RotY = 8f,
            RotZ = -81f,
            Scale = 0.45f
        };
    }

    public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref string failureCode)
    {
        // The crank cell check below runs only once the base placement rules pass.
        if (!base.CanPlaceBlock(world, byPlayer, blockSel, ref failureCode)) return false;

        BlockFacing facing = GetCrankOffset(this);
        BlockPos crankPos = blockSel.Position.AddCopy(facing);
        Block crankBlock = world.BlockAccessor.GetBlock(crankPos);
        // A cell holding any crank proxy, or a block with Replaceable of 6000 or more, may take
        // the crank; anything else blocks placement.
        if (!IsCrankProxy(crankBlock) && crankBlock.Replaceable < 6000)
        {
            failureCode = "notenoughspace";
            return false;
        }

        return true;
    }

    public override void OnBlockPlaced(IWorldAccessor world, BlockPos pos, ItemStack? byItemStack = null)
    {
        base.OnBlockPlaced(world, pos, byItemStack);
        // Runs after the base call so the tumbler is in the world before its crank is placed
        // beside it.
        EnsureCrankProxy(world, pos, this);
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (blockSel == null) return false;
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityCompostTumbler tumbler) return false;

        // The selection box index lets the block entity tell which part of the tumbler was used.
        tumbler.OnPlayerInteract(byPlayer, blockSel.SelectionBoxIndex);
        return true;
    }

    public override bool OnBlockInteractStep(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (blockSel == null || world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityCompostTumbler tumbler) return false;

        // The block entity's result decides whether the held interaction continues.
        return tumbler.OnPlayerInteractStep(secondsUsed, byPlayer, blockSel.SelectionBoxIndex);
    }

    public override void OnBlockInteractStop(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (blockSel == null || world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityCompostTumbler tumbler) return;

        tumbler.OnPlayerInteractStop(secondsUsed, byPlayer, blockSel.SelectionBoxIndex);
    }

    public override bool OnBlockInteractCancel(float secondsUsed, IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, EnumItemUseCancelReason cancelReason)
    {
        if (blockSel == null || world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityCompostTumbler tumbler) return false;

        tumbler.OnPlayerInteractCancel(secondsUsed, byPlayer, blockSel.SelectionBoxIndex);
        return true;
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        // Both break and remove clear the crank; RemoveCrankProxy only clears a crank proxy, so
        // the second call does nothing.
        RemoveCrankProxy(world, pos, this);
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public override void OnBlockRemoved(IWorldAccessor world, BlockPos pos)
    {
        RemoveCrankProxy(world, pos, this);
        base.OnBlockRemoved(world, pos);
    }

    /// <summary>
    /// Server-side only, so the crank is placed once by the authority. For a tumbler with side
    /// "north" it looks up "composttumblercrank-north" and puts it one block south; if that block
    /// type is missing, nothing happens.
    /// </summary>
    public static void EnsureCrankProxy(IWorldAccessor world, BlockPos tumblerPos, Block tumblerBlock)
    {
        if (world.Side != EnumAppSide.Server) return;

        string side = GetSide(tumblerBlock);
        Block crank = world.GetBlock(new AssetLocation(CompostTweakModSystem.ModId, $"composttumblercrank-{side}"));
        if (crank == null) return;

        BlockPos crankPos = tumblerPos.AddCopy(GetCrankOffset(side));
        // Clearing cranks on the other three sides first means a tumbler whose side changed does
        // not keep its old crank.
        RemoveStaleCrankProxies(world, tumblerPos, crankPos);
        Block currentCrank = world.BlockAccessor.GetBlock(crankPos);
        if (currentCrank.Id == crank.Id) return;
        // An occupied cell that is not a crank and is not replaceable is left alone, so the
        // tumbler may stand without a crank.
        if (!IsCrankProxy(currentCrank) && currentCrank.Replaceable < 6000) return;

        world.BlockAccessor.SetBlock(crank.Id, crankPos);
    }

    public static void RemoveCrankProxy(IWorldAccessor world, BlockPos tumblerPos, Block tumblerBlock)
    {
        if (world.Side != EnumAppSide.Server) return;

        // Uses the tumbler's current side, so only the cell that side points to is checked.
        BlockPos crankPos = tumblerPos.AddCopy(GetCrankOffset(tumblerBlock));
        if (IsCrankProxy(world.BlockAccessor.GetBlock(crankPos)))
        {
            // Block id 0 clears the cell.
            world.BlockAccessor.SetBlock(0, crankPos);
        }
    }

    public static BlockFacing GetCrankOffset(Block block)
    {
        return GetCrankOffset(GetSide(block));
    }

    public static BlockFacing GetCrankOffset(string side)
    {
        // The crank sits on the side opposite the named facing; any value other than north, east
        // or south, including the "west" fallback, puts it to the east.
        return side switch
        {
            "north" => BlockFacing.SOUTH,
            "east" => BlockFacing.WEST,
            "south" => BlockFacing.NORTH,
            _ => BlockFacing.EAST
        };
    }

    public static string GetSide(Block block)
    {
        // Blocks without a "side" variant are treated as "west".
        return block.Variant.TryGetValue("side", out string? side) ? side : "west";
    }

    public static bool IsCrankProxy(Block block)
    {
        // Matches by domain and code prefix, so crank variants for every side count as proxies.
        return block.Code?.Domain == CompostTweakModSystem.ModId && block.Code.Path.StartsWith("composttumblercrank-", StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks all four horizontal neighbours and clears every crank proxy except the one at the
    /// wanted position.
    /// </summary>
    private static void RemoveStaleCrankProxies(IWorldAccessor world, BlockPos tumblerPos, BlockPos desiredProxyPos)
    {
        foreach (BlockFacing facing in BlockFacing.HORIZONTALS)
        {
            BlockPos pos = tumblerPos.AddCopy(facing);
            if (pos.Equals(desiredProxyPos)) continue;
            if (!IsCrankProxy(world.BlockAccessor.GetBlock(pos))) continue;

            world.BlockAccessor.SetBlock(0, pos);
        }
    }
}
