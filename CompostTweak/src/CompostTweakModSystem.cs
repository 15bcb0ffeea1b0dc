/*
 * Registers the compost tumbler block, crank, block entity and mineral fertilizer item classes
 * under the mod id prefix, and before that rewrites old fertilizer values in the mod's YAML
 * config. The tumbler dialog shows the block entity's inventory in a slot grid, sends slot changes
 * and a seal request to the server as block entity packets, and refreshes a preview text from the
 * block entity while it is open. The fertilizer item reads N, P and K amounts from its attributes
 * and lets lines in the same YAML file override them. On the server it adds those amounts to a
 * farmland's nutrient array, which it finds by reflection. The migration reads the config once at
 * startup, and the item reads it again whenever the file's last write time changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace CompostTweak;

public class CompostTweakModSystem : ModSystem
{
    public const string ModId = "ralnerel";
    /// <summary>
    /// The item class keeps its own copy of this file name, so both must change together.
    /// </summary>
    private const string ConfigFileName = "ralnerel.yaml";
    private const float MineralFertilizerDefault = 25f;
    /// <summary>
    /// A value equal to this, within 0.001, is treated as the old default and rewritten to
    /// MineralFertilizerDefault. Any other value is left as the player set it.
    /// </summary>
    private const float OldMineralFertilizerDefault = 100f;
    private static readonly string[] MineralFertilizerConfigKeys =
    [
        "mineral-fertilizer-n",
        "mineral-fertilizer-p",
        "mineral-fertilizer-k",
    ];

    /// <summary>
    /// StartPre runs before Start, so the file is already rewritten before the class registrations
    /// in Start and before any fertilizer reads the config.
    /// </summary>
    public override void StartPre(ICoreAPI api)
    {
        base.StartPre(api);
        MigrateOldMineralFertilizerDefaults(api);
    }

    public override void Start(ICoreAPI api)
    {
        base.Start(api);
        api.RegisterBlockClass($"{ModId}.composttumbler", typeof(BlockCompostTumbler));
        api.RegisterBlockClass($"{ModId}.composttumblercrank", typeof(BlockCompostTumblerCrank));
        api.RegisterBlockEntityClass($"{ModId}.composttumbler", typeof(BlockEntityCompostTumbler));
        api.RegisterItemClass($"{ModId}.mineralfertilizer", typeof(ItemMineralFertilizer));
        api.Logger.Notification("[CompostTweak] Code mod loaded.");
    }

    /// <summary>
    /// If no config file exists, nothing is created. The file is written back only if at least one
    /// line changed, so an unchanged config keeps its last write time.
    /// </summary>
    private static void MigrateOldMineralFertilizerDefaults(ICoreAPI api)
    {
        string modConfigPath = Path.Combine(api.GetOrCreateDataPath("ModConfig"), ConfigFileName);
        if (!File.Exists(modConfigPath))
        {
            return;
        }

        string[] lines = File.ReadAllLines(modConfigPath);
        bool changed = false;
        for (int i = 0; i < lines.Length; i++)
        {
            lines[i] = MigrateMineralFertilizerLine(lines[i], ref changed);
        }

        if (!changed)
        {
            return;
        }

        File.WriteAllLines(modConfigPath, lines);
        api.Logger.Notification("[CompostTweak] Reset old mineral fertilizer ConfigLib defaults from 100 to 25.");
    }

    /// <summary>
    /// The line is split at the first '#'. Only the part before it is searched for a key, and the
    /// comment is appended again after the new value. For example, "  mineral-fertilizer-n: 100 #
    /// x" becomes "  mineral-fertilizer-n: 25 # x", keeping indentation because the prefix runs up
    /// to and including the colon. The first key that matches decides the result. A value that does
    /// not parse, or that is not 100, returns the line unchanged and leaves changed as it was.
    /// </summary>
    private static string MigrateMineralFertilizerLine(string line, ref bool changed)
    {
        int commentIndex = line.IndexOf('#');
        string value = commentIndex >= 0 ? line[..commentIndex] : line;
        string comment = commentIndex < 0 ? "" : " " + line[commentIndex..];

        foreach (string key in MineralFertilizerConfigKeys)
        {
            int keyIndex = value.IndexOf(key, StringComparison.Ordinal);
            // The key must be preceded only by whitespace, so a key that appears inside another
            // key's value does not match.
            if (keyIndex < 0 || !string.IsNullOrWhiteSpace(value[..keyIndex]))
            {
                continue;
            }

            int valueStart = value.IndexOf(':', keyIndex + key.Length);
            // Text between the key and the colon must trim to the key itself. This rejects a
            // longer name such as "mineral-fertilizer-nx:" that merely starts with the key.
            if (valueStart < 0 || value[keyIndex..valueStart].Trim() != key)
            {
                continue;
            }

            string prefix = value[..(valueStart + 1)];
            if (!float.TryParse(value[(valueStart + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float currentValue))
            {
                return line;
            }

            if (Math.Abs(currentValue - OldMineralFertilizerDefault) > 0.001f)
            {
                return line;
            }

            changed = true;
            return $"{prefix} {MineralFertilizerDefault:0}{comment}";
        }

        return line;
    }
}

/// <summary>
/// The dialog holds the block entity to read preview text from it. Slot changes, open, close and
/// seal all reach the block entity as packets at its position.
/// </summary>
public class GuiDialogCompostTumbler : GuiDialogBlockEntityInventory
{
    private readonly BlockEntityCompostTumbler blockEntity;
    /// <summary>
    /// Accumulates frame time so the preview is rebuilt at most about four times a second instead
    /// of on every frame.
    /// </summary>
    private float previewUpdateSeconds;

    public GuiDialogCompostTumbler(string dialogTitle, BlockEntityCompostTumbler blockEntity, BlockPos blockEntityPos, ICoreClientAPI capi) : base(dialogTitle, blockEntity.Inventory, blockEntityPos, 0, 2, capi)
    {
        this.blockEntity = blockEntity;
        SetupDialog();
    }

    /// <summary>
    /// With an empty toggle key code, no hotkey opens or closes this dialog. It is opened through
    /// the block.
    /// </summary>
    public override string ToggleKeyCombinationCode => string.Empty;

    private void SetupDialog()
    {
        ElementBounds dialogBounds = ElementStdBounds.AutosizedMainDialog
            .WithAlignment(EnumDialogArea.CenterMiddle);

        ElementBounds textBounds = ElementBounds.Fill.WithFixedPadding(GuiStyle.ElementToDialogPadding);
        textBounds.BothSizing = ElementSizing.FitToChildren;

        // The slot grid starts at (42, 76), below the input label at y 46. The preview text at y
        // 204 sits below the seal button, which ends at y 196.
        ElementBounds slotGridBounds = ElementStdBounds.SlotGrid(EnumDialogArea.None, 42, 76, 2, 2);

        ElementBounds inputLabelBounds = ElementBounds.Fixed(42, 46, 280, 22);

        ElementBounds infoTextBounds = ElementBounds.Fixed(184, 78, 170, 50);

        ElementBounds sealButtonBounds = ElementBounds.Fixed(204, 162, 112, 34);

        ElementBounds dynamicTextBounds = ElementBounds.Fixed(42, 204, 318, 64);

        SingleComposer = capi.Gui
            .CreateCompo($"composttumbler-{BlockEntityPosition}", dialogBounds)
            .AddShadedDialogBG(textBounds, true, 5.0, 0.75f)
            .AddDialogTitleBar(DialogTitle, OnTitleBarClose, CairoFont.WhiteSmallishText(), ElementStdBounds.TitleBar(), "titlebar")
            .BeginChildElements(textBounds)
            .AddStaticText(Text("composttumbler-inputs", "Compostables"), CairoFont.WhiteSmallText(), inputLabelBounds, "inputlabel")
            .AddItemSlotGrid(Inventory, SendInvPacket, 2, slotGridBounds, "inputslots")
            .AddStaticText(Text("composttumbler-info", "Add compostables, then seal."), CairoFont.WhiteSmallText(), infoTextBounds, "infotext")
            .AddSmallButton(Text("composttumbler-seal", "Seal"), OnSealClick, sealButtonBounds, EnumButtonStyle.Normal, "sealbutton")
            .AddDynamicText(blockEntity.GetCompostPreviewText(), CairoFont.WhiteSmallText(), dynamicTextBounds, "previewtext")
            .EndChildElements()
            .Compose();
    }

    public override void OnGuiOpened()
    {
        base.OnGuiOpened();
        UpdatePreviewText();
        // The open and close packets go to the block entity, which opens and closes its inventory
        // for this player.
        capi.Network.SendBlockEntityPacket(BlockEntityPosition, (int)EnumBlockEntityPacketId.Open);
    }

    public override void OnGuiClosed()
    {
        base.OnGuiClosed();
        capi.Network.SendBlockEntityPacket(BlockEntityPosition, (int)EnumBlockEntityPacketId.Close);
    }

    public override void OnRenderGUI(float deltaTime)
    {
        base.OnRenderGUI(deltaTime);
        // For example, at 60 frames per second this reaches 0.25 after about 15 frames, then
        // resets to zero.
        previewUpdateSeconds += deltaTime;
        if (previewUpdateSeconds < 0.25f)
        {
            return;
        }

        previewUpdateSeconds = 0;
        UpdatePreviewText();
    }

    private void OnTitleBarClose()
    {
        TryClose();
    }

    private bool OnSealClick()
    {
        // The seal request is sent, and the window closes right after.
        capi.Network.SendBlockEntityPacket(BlockEntityPosition, BlockEntityCompostTumbler.SealPacketId);
        TryClose();
        return true;
    }

    /// <summary>
    /// Inventory changes made in the slot grid are sent to the server at the block entity's
    /// position with an offset of 0.
    /// </summary>
    private void SendInvPacket(object packet)
    {
        capi.Network.SendBlockEntityPacketWithOffset(BlockEntityPosition.X, BlockEntityPosition.Y, BlockEntityPosition.Z, 0, packet);
    }

    private void UpdatePreviewText()
    {
        // SingleComposer is checked for null, so a call before composition does nothing.
        GuiElementDynamicText? previewText = SingleComposer?.GetDynamicText("previewtext");
        previewText?.SetNewText(blockEntity.GetCompostPreviewText(), false);
    }

    /// <summary>
    /// Lang.Get returning the key unchanged is taken to mean no translation exists, and the English
    /// fallback is shown instead.
    /// </summary>
    private static string Text(string key, string fallback)
    {
        string text = Lang.Get(key);
        return text == key ? fallback : text;
    }
}

public class ItemMineralFertilizer : Item
{
    private const float DefaultNutrientLevel = 25f;
    private const string ConfigFileName = "ralnerel.yaml";
    /// <summary>
    /// The cache is static, so every instance of this item class shares one copy of the parsed
    /// config, and the lock guards it.
    /// </summary>
    private static readonly object ConfigLock = new object();
    private static FertilizerLevels? cachedConfigLevels;
    /// <summary>
    /// This holds the file's last write time at the last parse, not the time it was read. A cache
    /// hit needs both times to be equal.
    /// </summary>
    private static DateTime configLastReadUtc = DateTime.MinValue;

    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        FertilizerLevels levels = GetFertilizerLevels();
        dsc.AppendLine(Lang.Get("Adds: +{0}% N, +{1}% P, +{2}% K", levels.DisplayN, levels.DisplayP, levels.DisplayK));
    }

    /// <summary>
    /// Only a targeted block is handled. If no farmland is found there or beneath a crop, the base
    /// behaviour runs. Otherwise the default action is suppressed on both sides, the client only
    /// plays the hand animation, and the server changes nutrients and consumes one item.
    /// </summary>
    public override void OnHeldInteractStart(ItemSlot itemslot, EntityAgent byEntity, BlockSelection? blockSel, EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handHandling)
    {
        if (blockSel == null)
        {
            return;
        }

        IWorldAccessor world = byEntity.World;
        if (!TryGetTargetFarmland(world, blockSel.Position, out BlockPos farmlandPos, out BlockEntityFarmland? farmland) || farmland == null)
        {
            base.OnHeldInteractStart(itemslot, byEntity, blockSel, entitySel, firstEvent, ref handHandling);
            return;
        }

        handHandling = EnumHandHandling.PreventDefault;
        IPlayer? player = (byEntity as EntityPlayer)?.Player;

        if (world.Side != EnumAppSide.Server)
        {
            (player as IClientPlayer)?.TriggerFpAnimation(EnumHandInteract.HeldItemInteract);
            return;
        }

        // If the nutrient array cannot be found, the method returns before the overlay is set or
        // an item is taken, so nothing is used up.
        if (!SetLiveNutrients(farmland, GetFertilizerLevels()))
        {
            api.Logger.Warning("[CompostTweak] Could not find farmland live nutrient field.");
            return;
        }

        SetFertilizerOverlay(farmland);
        itemslot.TakeOut(1);
        itemslot.MarkDirty();
        // The client plays nothing itself, so the acting player hears and sees it from the server too.
        world.PlaySoundAt(new AssetLocation("sounds/block/dirt"), farmlandPos, 0.25, null);
        world.SpawnCubeParticles(farmlandPos, farmlandPos.ToVec3d().Add(0.5, 1, 0.5), 0.35f, 12, 0.7f, null);
        farmland.MarkDirty(true);
        world.BlockAccessor.MarkBlockDirty(farmlandPos);
    }

    /// <summary>
    /// Attribute values are the fallback, and each config key that is present and parses replaces
    /// one of them.
    /// </summary>
    private FertilizerLevels GetFertilizerLevels()
    {
        FertilizerLevels attributes = new FertilizerLevels(
            GetFertilizerLevel("n"),
            GetFertilizerLevel("p"),
            GetFertilizerLevel("k"));
        return GetConfigFertilizerLevels(attributes);
    }

    private float GetFertilizerLevel(string code)
    {
        // A missing attribute tree or nutrient code falls back to 25, and the result is clamped to
        // 0..100.
        float? attributeLevel = Attributes?["mineralNutrientProps"]?[code].AsFloat(DefaultNutrientLevel);
        return GameMath.Clamp(attributeLevel ?? DefaultNutrientLevel, 0, 100);
    }

    private FertilizerLevels GetConfigFertilizerLevels(FertilizerLevels fallback)
    {
        if (api == null)
        {
            return fallback;
        }

        string configPath = Path.Combine(api.GetOrCreateDataPath("ModConfig"), ConfigFileName);
        if (!File.Exists(configPath))
        {
            return fallback;
        }

        // The file time is read before the lock. If another thread has already parsed the same
        // version, the cached levels are returned without reading the file again.
        DateTime lastWriteUtc = File.GetLastWriteTimeUtc(configPath);
        lock (ConfigLock)
        {
            if (cachedConfigLevels.HasValue && lastWriteUtc == configLastReadUtc)
            {
                return cachedConfigLevels.Value;
            }

            FertilizerLevels levels = ReadConfigFertilizerLevels(configPath, fallback);
            cachedConfigLevels = levels;
            configLastReadUtc = lastWriteUtc;
            return levels;
        }
    }

    /// <summary>
    /// Every line is checked against all three keys, so if a key appears more than once, the last
    /// valid line wins. Indentation and trailing comments are removed first.
    /// </summary>
    private static FertilizerLevels ReadConfigFertilizerLevels(string configPath, FertilizerLevels fallback)
    {
        float N = fallback.N;
        float P = fallback.P;
        float K = fallback.K;

        foreach (string line in File.ReadLines(configPath))
        {
            string value = line;
            int comment = value.IndexOf('#');
            if (comment >= 0)
            {
                value = value[..comment];
            }
            value = value.Trim();

            N = ReadConfigValue(value, "mineral-fertilizer-n", N);
            P = ReadConfigValue(value, "mineral-fertilizer-p", P);
            K = ReadConfigValue(value, "mineral-fertilizer-k", K);
        }

        return new FertilizerLevels(N, P, K);
    }

    private static float ReadConfigValue(string line, string key, float current)
    {
        if (!line.StartsWith($"{key}:", StringComparison.Ordinal))
        {
            return current;
        }

        // For example, "mineral-fertilizer-p: 140" gives 100 after clamping.
        // "mineral-fertilizer-p: abc" keeps the current value.
        if (!float.TryParse(line[(key.Length + 1)..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
        {
            return current;
        }

        return GameMath.Clamp(value, 0, 100);
    }

    /// <summary>
    /// The non-public "nutrients" field is tried first, and the Nutrients property is used when no
    /// such field is found. Entries 0, 1 and 2 are treated as N, P and K, so at least three are
    /// required. The array is changed in place. For example, 90 + 25 is clamped to 100.
    /// </summary>
    private static bool SetLiveNutrients(BlockEntityFarmland farmland, FertilizerLevels levels)
    {
        float[]? nutrients = FindInstanceMember<FieldInfo>(farmland.GetType(), "nutrients")?.GetValue(farmland) as float[];
        nutrients ??= farmland.Nutrients;
        if (nutrients.Length <= 2)
        {
            return false;
        }

        nutrients[0] = GameMath.Clamp(nutrients[0] + levels.N, 0, 100);
        nutrients[1] = GameMath.Clamp(nutrients[1] + levels.P, 0, 100);
        nutrients[2] = GameMath.Clamp(nutrients[2] + levels.K, 0, 100);
        return true;
    }

    /// <summary>
    /// A farmland block entity at the selected position is used directly. If the selected block has
    /// crop properties, the block below is tried instead. Any other block gives false.
    /// </summary>
    private static bool TryGetTargetFarmland(IWorldAccessor world, BlockPos selectedPos, out BlockPos farmlandPos, out BlockEntityFarmland? farmland)
    {
        farmlandPos = selectedPos;
        farmland = world.BlockAccessor.GetBlockEntity(farmlandPos) as BlockEntityFarmland;
        if (farmland != null)
        {
            return true;
        }

        if (world.BlockAccessor.GetBlock(selectedPos)?.CropProps != null)
        {
            farmlandPos = selectedPos.DownCopy();
            farmland = world.BlockAccessor.GetBlockEntity(farmlandPos) as BlockEntityFarmland;
            return farmland != null;
        }

        return false;
    }

    /// <summary>
    /// The overlay dictionary is replaced, not merged, so it holds only the "mineral" entry
    /// afterwards. The quad refresh method is called only if it exists.
    /// </summary>
    private void SetFertilizerOverlay(BlockEntityFarmland farmland)
    {
        FieldInfo? field = FindInstanceMember<FieldInfo>(farmland.GetType(), "fertilizerOverlayStrength");
        if (field == null)
        {
            api.Logger.Warning("[CompostTweak] Could not find farmland fertilizer overlay field.");
            return;
        }

        Dictionary<string, float> overlay = new Dictionary<string, float>
        {
            ["mineral"] = 150
        };
        field.SetValue(farmland, overlay);

        MethodInfo? method = FindInstanceMember<MethodInfo>(farmland.GetType(), "updateFertilizerQuad");
        method?.Invoke(farmland, null);
    }

    /// <summary>
    /// The search walks from the given type up through its base types and matches only non-public
    /// instance members, returning the first one found by name. It returns null when no type in the
    /// chain declares it.
    /// </summary>
    private static T? FindInstanceMember<T>(Type type, string name) where T : MemberInfo
    {
        for (Type? current = type; current != null; current = current.BaseType)
        {
            MemberInfo[] members = typeof(T) == typeof(FieldInfo)
                ? current.GetMember(name, MemberTypes.Field, BindingFlags.Instance | BindingFlags.NonPublic)
                : current.GetMember(name, MemberTypes.Method, BindingFlags.Instance | BindingFlags.NonPublic);
            if (members.Length > 0)
            {
                return (T)members[0];
            }
        }

        return null;
    }

    private readonly record struct FertilizerLevels(float N, float P, float K)
    {
        /// <summary>
        /// Math.Round rounds halves to even by default, so 24.5 shows as 24 and 25.5 as 26.
        /// </summary>
        public int DisplayN => (int)Math.Round(N);
        public int DisplayP => (int)Math.Round(P);
        public int DisplayK => (int)Math.Round(K);
    }
}
