/*
 * Runs a four-slot container as a timed composter. The player fills slots, and a seal packet from
 * the client runs every filled slot through a single-ingredient compost barrel recipe. That
 * empties the slots into per-slot pending outputs, keeps a copy of each input, and sets a finish
 * time on the world calendar. A server tick every 3 seconds then moves the outputs back into the
 * slots once that time is reached. Holding sneak on the crank selection box runs a timed
 * interaction that, once per in-game day, moves the finish time one day earlier. The server
 * broadcasts start, cancel and complete packets so that clients can turn the moving parts through
 * the nested renderer.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace CompostTweak;

public partial class BlockEntityCompostTumbler : BlockEntityContainer
{
    /// <summary>
    /// Selection box index that every interaction handler treats as the crank handle;
    /// IsCrankSelectionBox compares against it.
    /// </summary>
    public const int CrankProxySelectionBoxIndex = -1;
    /// <summary>
    /// Length of one full crank hold; progress advances by secondsUsed / 3.6, so a 1.8 second hold
    /// reaches 0.5.
    /// </summary>
    private const float CrankAnimationSeconds = 3.6f;
    /// <summary>
    /// Full progress maps to 2 × 360 = 720 degrees, so progress 0.5 draws the parts at 360 degrees.
    /// </summary>
    private const float CrankAnimationRotations = 2f;
    private const int InventorySlotCount = 4;
    private const string TumblerInventoryClassName = "composttumbler";
    /// <summary>
    /// Checked before the engine's Open and Close ids and before the inventory packet handler in
    /// OnReceivedClientPacket, so a seal request never reaches slot handling.
    /// </summary>
    public const int SealPacketId = 1000000;
    /// <summary>
    /// Packets with ids 1000001 to 1000003 go from server to clients only, and
    /// OnReceivedServerPacket routes them to the animation methods.
    /// </summary>
    private const int CrankAnimationStartPacketId = 1000001;
    private const int CrankAnimationCancelPacketId = 1000002;
    private const int CrankAnimationCompletePacketId = 1000003;

    private GuiDialogCompostTumbler? inventoryDialog;
    private InventoryGeneric? inventory;
    /// <summary>
    /// Indexed like the inventory slots: entry i holds the compost that slot i will receive when
    /// the batch finishes.
    /// </summary>
    private readonly ItemStack?[] pendingOutputStacks = new ItemStack?[InventorySlotCount];
    /// <summary>
    /// Copies of what each slot held at sealing; breaking a sealed tumbler drops these instead of
    /// the unfinished compost.
    /// </summary>
    private readonly ItemStack?[] pendingInputStacks = new ItemStack?[InventorySlotCount];
    /// <summary>
    /// Single output from older saved data; FromTreeAttributes moves it into slot 0 when no
    /// per-slot outputs exist.
    /// </summary>
    private ItemStack? pendingOutputStack;
    /// <summary>
    /// Loaded from saved data; when set, the next server interaction hands it to the player before
    /// anything else.
    /// </summary>
    private ItemStack? readyOutputStack;
    private bool sealedBatch;
    private double finishTotalHours;
    private int lastCrankedDay = -1;
    /// <summary>
    /// The very negative default makes CanCrankNow true immediately, because the elapsed hours
    /// always exceed a day.
    /// </summary>
    private double lastCrankedTotalHours = -1000000;
    /// <summary>
    /// Server-side flag for an ongoing held crank; it gates progress updates, completion and cancel
    /// broadcasts.
    /// </summary>
    private bool crankInProgress;
    private bool crankAnimationActive;
    /// <summary>
    /// Crank progress in the 0 to 1 range. The client uses it for the drawn angle, and the server
    /// uses it to decide when the hold completes.
    /// </summary>
    private float crankAnimationProgress;
    /// <summary>
    /// Progress at the moment the current hold began, so releasing and gripping again resumes
    /// instead of restarting from zero.
    /// </summary>
    private float crankInteractionStartProgress;
    private CompostTumblerMovingRenderer? movingRenderer;
    private static readonly AssetLocation MovingShapeLocation = new(CompostTweakModSystem.ModId, "shapes/block/wood/composttumbler.json");

    public override InventoryBase Inventory => inventory!;
    public override string InventoryClassName => TumblerInventoryClassName;

    /// <summary>
    /// The inventory is created or re-identified before base.Initialize so that the base container
    /// has one to work with. The client replaces any earlier renderer. The server makes sure the
    /// crank proxy block exists and polls for completion every 3 seconds, while the client ticks
    /// the animation every 30 ms.
    /// </summary>
    public override void Initialize(ICoreAPI api)
    {
        EnsureInventory(api);
        base.Initialize(api);
        RefreshInventoryIdentity();
        if (api is ICoreClientAPI capi)
        {
            movingRenderer?.Dispose();
            movingRenderer = new CompostTumblerMovingRenderer(capi, this);
        }
        else
        {
            BlockCompostTumbler.EnsureCrankProxy(api.World, Pos, Block);
        }

        if (api.Side == EnumAppSide.Server)
        {
            RegisterGameTickListener(_ => CompleteIfReady(), 3000);
        }
        else
        {
            RegisterGameTickListener(OnClientAnimationTick, 30);
        }
    }

    /// <summary>
    /// On the client, a sneaking use of the crank only starts the local animation ahead of the
    /// server, and any other box opens the dialog while the tumbler is unsealed and empty of ready
    /// output. On the server, finished compost is settled first, then ready output is handed out,
    /// then sealed and unsealed cases are handled separately.
    /// </summary>
    public void OnPlayerInteract(IPlayer player, int selectionBoxIndex)
    {
        if (Api.World.Side == EnumAppSide.Client)
        {
            if (IsCrankSelectionBox(selectionBoxIndex))
            {
                if (IsSneaking(player))
                {
                    StartCrankAnimation();
                }

                return;
            }

            if (!IsCrankSelectionBox(selectionBoxIndex) && !sealedBatch && readyOutputStack is null)
            {
                OpenInventoryDialog();
            }

            return;
        }

        // Runs first so that a batch whose time has passed is moved into the slots before this
        // interaction decides what to do.
        CompleteIfReady();

        if (readyOutputStack != null)
        {
            GiveOrDrop(player, readyOutputStack);
            readyOutputStack = null;
            MarkDirty(true);
            return;
        }

        if (sealedBatch)
        {
            if (IsCrankSelectionBox(selectionBoxIndex))
            {
                TryBeginCrank(player);
            }
            else
            {
                SendFeedback(player, GetProgressText());
            }

            return;
        }

        // The crank on an unsealed tumbler does nothing. The complete packet resets the animation
        // the client may already have started.
        if (IsCrankSelectionBox(selectionBoxIndex))
        {
            BroadcastCrankAnimationComplete();
            SendFeedback(player, "Open the tumbler and press Seal to start composting.");
            return;
        }

        // The server-side inventory is opened for the player so that later slot packets from the
        // dialog are accepted.
        RefreshInventoryIdentity();
        player.InventoryManager.OpenInventory(Inventory!);
        Inventory!.Open(player);
    }

    /// <summary>
    /// Returning true keeps the hold going. For example, a hold resumed from progress 0.25 reaches
    /// 0.25 + 2.7 / 3.6 = 1 after 2.7 seconds, and the crank completes.
    /// </summary>
    public bool OnPlayerInteractStep(float secondsUsed, IPlayer player, int selectionBoxIndex)
    {
        if (!IsCrankSelectionBox(selectionBoxIndex))
        {
            return false;
        }

        // Letting go of sneak mid-hold cancels the crank, which keeps the progress reached so far.
        if (!IsSneaking(player))
        {
            CancelCrank(player);
            return false;
        }

        if (Api.World.Side == EnumAppSide.Client)
        {
            // The client keeps holding only while its own animation runs and the full duration has
            // not passed.
            return crankAnimationActive && secondsUsed < CrankAnimationSeconds;
        }

        if (!crankInProgress)
        {
            return false;
        }

        UpdateCrankProgress(secondsUsed);
        if (crankAnimationProgress >= 1f)
        {
            CompleteCrank(player);
            return false;
        }

        return true;
    }

    /// <summary>
    /// A release before the full duration stores the partial progress on the server and then
    /// cancels. A release at or after 3.6 seconds falls through, because the step handler has
    /// already completed the crank.
    /// </summary>
    public void OnPlayerInteractStop(float secondsUsed, IPlayer player, int selectionBoxIndex)
    {
        if (IsCrankSelectionBox(selectionBoxIndex) && secondsUsed < CrankAnimationSeconds)
        {
            if (Api.World.Side == EnumAppSide.Server)
            {
                UpdateCrankProgress(secondsUsed);
            }

            CancelCrank(player);
        }
    }

    public void OnPlayerInteractCancel(float secondsUsed, IPlayer player, int selectionBoxIndex)
    {
        if (IsCrankSelectionBox(selectionBoxIndex))
        {
            if (Api.World.Side == EnumAppSide.Server)
            {
                UpdateCrankProgress(secondsUsed);
            }

            CancelCrank(player);
        }
    }

    /// <summary>
    /// The inventory id is refreshed first so that the packet is matched against the id for the
    /// current position. Slot-change packets are refused while sealed, so ingredients cannot move
    /// during composting.
    /// </summary>
    public override void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
    {
        RefreshInventoryIdentity();

        if (packetid == SealPacketId)
        {
            if (sealedBatch)
            {
                SendFeedback(fromPlayer, "The tumbler is already sealed.");
                return;
            }

            SealFromInventory(fromPlayer);
            return;
        }

        if (packetid == (int)EnumBlockEntityPacketId.Open)
        {
            fromPlayer.InventoryManager.OpenInventory(Inventory!);
            Inventory!.Open(fromPlayer);
            return;
        }

        if (packetid == (int)EnumBlockEntityPacketId.Close)
        {
            Inventory!.Close(fromPlayer);
            fromPlayer.InventoryManager.CloseInventory(Inventory!);
            return;
        }

        if (sealedBatch)
        {
            SendFeedback(fromPlayer, "The tumbler is sealed.");
            return;
        }

        Inventory!.InvNetworkUtil.HandleClientPacket(fromPlayer, packetid, data);
        MarkDirty(true);
    }

    /// <summary>
    /// A sealed tumbler gives back its input copies and discards the unfinished compost; an
    /// unsealed one drops any leftover pending outputs. Ready output drops in both cases.
    /// </summary>
    public override void OnBlockBroken(IPlayer? byPlayer = null)
    {
        DisposeMovingRenderer();
        DropStack(readyOutputStack, Pos.ToVec3d().Add(0.5, 0.75, 0.5));
        if (sealedBatch)
        {
            DropPendingInputs(Pos.ToVec3d().Add(0.5, 0.75, 0.5));
            ClearPendingOutputs();
        }
        else
        {
            DropPendingOutputs(Pos.ToVec3d().Add(0.5, 0.75, 0.5));
        }

        readyOutputStack = null;
        pendingOutputStack = null;
        base.OnBlockBroken(byPlayer);
    }

    public override void OnBlockRemoved()
    {
        inventoryDialog?.TryClose();
        DisposeMovingRenderer();
        base.OnBlockRemoved();
    }

    public override void OnBlockUnloaded()
    {
        inventoryDialog?.TryClose();
        DisposeMovingRenderer();
        base.OnBlockUnloaded();
    }

    /// <summary>
    /// CompleteIfReady acts only on the server, so on a client this shows the last synced state.
    /// </summary>
    public override void GetBlockInfo(IPlayer forPlayer, System.Text.StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);

        CompleteIfReady();
        if (readyOutputStack != null)
        {
            dsc.AppendLine("Ready: compost finished");
            return;
        }

        if (sealedBatch)
        {
            dsc.AppendLine(GetProgressText());
            // The cooldown figure comes from CrankCooldownRemainingDays, e.g. 12 of 24 hours left
            // shows 0.5.
            dsc.AppendLine(CanCrankNow() ? "Can be tumbled" : $"Can tumble again in {CrankCooldownRemainingDays():0.0} days");
            return;
        }

        int loadedSlots = CountFilledSlots();
        dsc.AppendLine(loadedSlots == 0 ? "Empty" : $"Loaded slots: {loadedSlots}/{InventorySlotCount}");
    }

    /// <summary>
    /// The inventory must exist before base.FromTreeAttributes so that the saved slots have
    /// somewhere to load. Each loaded stack is resolved against the world so its item or block is
    /// known.
    /// </summary>
    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        EnsureInventory(worldAccessForResolve.Api);
        base.FromTreeAttributes(tree, worldAccessForResolve);
        pendingOutputStack = tree.GetItemstack("pendingOutputStack");
        readyOutputStack = tree.GetItemstack("readyOutputStack");
        pendingOutputStack?.ResolveBlockOrItem(worldAccessForResolve);
        readyOutputStack?.ResolveBlockOrItem(worldAccessForResolve);
        for (int i = 0; i < pendingOutputStacks.Length; i++)
        {
            pendingOutputStacks[i] = tree.GetItemstack($"pendingOutputStack{i}");
            pendingOutputStacks[i]?.ResolveBlockOrItem(worldAccessForResolve);
            pendingInputStacks[i] = tree.GetItemstack($"pendingInputStack{i}");
            pendingInputStacks[i]?.ResolveBlockOrItem(worldAccessForResolve);
        }

        // Moves single-output data from older saves into slot 0. This is skipped when per-slot
        // outputs were already saved, so newer data is not overwritten.
        if (pendingOutputStack != null && NoPendingSlotOutputs())
        {
            pendingOutputStacks[0] = pendingOutputStack;
            pendingOutputStack = null;
        }
        sealedBatch = tree.GetBool("sealedBatch");
        finishTotalHours = tree.GetDouble("finishTotalHours");
        lastCrankedDay = tree.GetInt("lastCrankedDay", -1);
        // This default matches the field initializer, so data saved without the key still allows
        // an immediate crank.
        lastCrankedTotalHours = tree.GetDouble("lastCrankedTotalHours", -1000000);
    }

    /// <summary>
    /// Keys mirror FromTreeAttributes exactly; renaming one loses that value on the next load.
    /// </summary>
    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetItemstack("pendingOutputStack", pendingOutputStack);
        tree.SetItemstack("readyOutputStack", readyOutputStack);
        for (int i = 0; i < pendingOutputStacks.Length; i++)
        {
            tree.SetItemstack($"pendingOutputStack{i}", pendingOutputStacks[i]);
            tree.SetItemstack($"pendingInputStack{i}", pendingInputStacks[i]);
        }
        tree.SetBool("sealedBatch", sealedBatch);
        tree.SetDouble("finishTotalHours", finishTotalHours);
        tree.SetInt("lastCrankedDay", lastCrankedDay);
        tree.SetDouble("lastCrankedTotalHours", lastCrankedTotalHours);
    }

    /// <summary>
    /// Start resumes from the current progress, cancel freezes the parts at their current angle,
    /// and complete snaps back to zero.
    /// </summary>
    public override void OnReceivedServerPacket(int packetid, byte[] data)
    {
        if (packetid == CrankAnimationStartPacketId)
        {
            StartCrankAnimation();
            return;
        }

        if (packetid == CrankAnimationCancelPacketId)
        {
            PauseCrankAnimation();
            return;
        }

        if (packetid == CrankAnimationCompletePacketId)
        {
            StopCrankAnimation();
            return;
        }

        base.OnReceivedServerPacket(packetid, data);
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
    {
        return base.OnTesselation(mesher, tesselator);
    }

    /// <summary>
    /// Any open dialog is closed first, so only one dialog per tumbler stays open.
    /// </summary>
    private void OpenInventoryDialog()
    {
        if (Api is not ICoreClientAPI capi)
        {
            return;
        }

        inventoryDialog?.TryClose();
        inventoryDialog = new GuiDialogCompostTumbler("Compost Tumbler", this, Pos, capi);
        inventoryDialog.TryOpen();
    }

    /// <summary>
    /// Priority is ready output, then sealed state, then the plan result. An empty inventory yields
    /// the plan failure text "Output:" with no amount.
    /// </summary>
    public string GetCompostPreviewText()
    {
        if (readyOutputStack != null)
        {
            return FormatOutputText(readyOutputStack);
        }

        if (sealedBatch)
        {
            return "Sealed.";
        }

        if (!TryGetCompostPreview(out var plans, out var failureMessage))
        {
            return failureMessage;
        }

        return FormatOutputText(plans);
    }

    /// <summary>
    /// An existing inventory is re-identified if the block's position changed the expected id;
    /// otherwise a new one with four slots is created at the current position.
    /// </summary>
    private void EnsureInventory(ICoreAPI api)
    {
        if (inventory != null)
        {
            string expectedId = GetInventoryId();
            if (inventory.InventoryID != expectedId)
            {
                inventory.LateInitialize(expectedId, api);
            }

            inventory.Pos = Pos;
            return;
        }

        inventory = new InventoryGeneric(InventorySlotCount, InventoryClassName, GetInventoryId(), api, null)
        {
            Pos = Pos
        };
    }

    /// <summary>
    /// For example, a block at 10, 64, -3 gets "composttumbler-10/64/-3"; before placement every
    /// instance shares the unplaced id.
    /// </summary>
    private string GetInventoryId()
    {
        if (Pos == null)
        {
            return InventoryClassName + "-unplaced";
        }

        return $"{InventoryClassName}-{Pos.X}/{Pos.Y}/{Pos.Z}";
    }

    /// <summary>
    /// This does nothing until the inventory, API and position all exist, so it is harmless to call
    /// before Initialize.
    /// </summary>
    private void RefreshInventoryIdentity()
    {
        if (inventory == null || Api == null || Pos == null)
        {
            return;
        }

        string expectedId = GetInventoryId();
        if (inventory.InventoryID != expectedId)
        {
            inventory.LateInitialize(expectedId, Api);
        }

        inventory.Pos = Pos;
    }

    /// <summary>
    /// The crank cooldown is reset so that the first tumble is allowed right after sealing.
    /// </summary>
    private void SealFromInventory(IPlayer player)
    {
        if (!TryCreateSealedBatch(out int batches, out double sealHours, out string failureMessage))
        {
            SendFeedback(player, failureMessage);
            return;
        }

        sealedBatch = true;
        // Composting always lasts at least one hour: at TotalHours 100, a recipe sealHours of 480
        // finishes at 580, and 0 finishes at 101.
        finishTotalHours = Api.World.Calendar.TotalHours + Math.Max(1, sealHours);
        lastCrankedDay = -1;
        lastCrankedTotalHours = -1000000;
        crankInProgress = false;
        Api.World.PlaySoundAt(new AssetLocation("sounds/block/barrelclose"), Pos, 0.25, player);
        SendFeedback(player, $"Sealed {batches} compost batch{(batches == 1 ? "" : "es")}. {GetProgressText()}");
        MarkDirty(true);
    }

    /// <summary>
    /// The slots are emptied only after the whole plan validates, so a failed seal leaves the
    /// inventory as it was. Each input is copied before ConsumeInputSlot, because taking items out
    /// shrinks the live stack.
    /// </summary>
    private bool TryCreateSealedBatch(out int batches, out double sealHours, out string failureMessage)
    {
        batches = 0;
        sealHours = 0;
        if (!TryBuildCompostPlan(out batches, out sealHours, out var plans, out failureMessage))
        {
            return false;
        }

        ClearPendingOutputs();
        ClearPendingInputs();
        foreach (var plan in plans)
        {
            pendingOutputStacks[plan.SlotIndex] = plan.OutputStack.Clone();
            pendingInputStacks[plan.SlotIndex] = Inventory![plan.SlotIndex].Itemstack.Clone();
            ConsumeInputSlot(plan);
        }

        return true;
    }

    private bool TryGetCompostPreview(out List<CompostInputPlan> plans, out string failureMessage)
    {
        return TryBuildCompostPlan(out _, out _, out plans, out failureMessage);
    }

    /// <summary>
    /// Every filled slot must pass all checks, or the whole plan fails with that slot's message.
    /// The longest recipe sets the seal time for the batch. For example, 12 items at 4 per batch
    /// with 2 output per batch gives 3 batches and 6 compost. Thirteen items fail the multiple
    /// check, and 3 items ask for 1 more.
    /// </summary>
    private bool TryBuildCompostPlan(out int totalBatches, out double sealHours, out List<CompostInputPlan> plans, out string failureMessage)
    {
        totalBatches = 0;
        sealHours = 0;
        plans = new List<CompostInputPlan>();
        // This is the message returned when every slot is empty; on success it is ignored.
        failureMessage = "Output:";
        var registry = Api.ModLoader.GetModSystem<RecipeRegistrySystem>();
        if (registry == null)
        {
            failureMessage = "No compost recipes found.";
            return false;
        }

        for (int slotIndex = 0; slotIndex < Inventory!.Count; slotIndex++)
        {
            var slot = Inventory[slotIndex];
            if (slot.Empty)
            {
                continue;
            }

            var recipe = FindMatchingCompostRecipe(registry, slot.Itemstack);
            if (recipe is null)
            {
                failureMessage = slot.Itemstack.GetName() + " cannot be composted here.";
                return false;
            }

            // Only recipes with exactly one ingredient pass IsUsableCompostRecipe, so index 0 is
            // the whole recipe input.
            var ingredient = recipe.Ingredients![0];
            int quantityPerBatch = RequiredQuantity(ingredient);
            if (slot.StackSize < quantityPerBatch)
            {
                int missing = quantityPerBatch - slot.StackSize;
                failureMessage = $"Add {missing} more matching item{(missing == 1 ? "" : "s")} to slot {slotIndex + 1}, or remove it.";
                return false;
            }

            if (slot.StackSize % quantityPerBatch != 0)
            {
                failureMessage = $"Slot {slotIndex + 1} needs a multiple of {quantityPerBatch} items.";
                return false;
            }

            var unitOutput = recipe.Output!.ResolvedItemStack;
            // A recipe output size of zero still counts as one compost per batch.
            int outputPerBatch = Math.Max(1, recipe.Output!.StackSize);
            int slotBatches = slot.StackSize / quantityPerBatch;
            int slotOutput = slotBatches * outputPerBatch;
            int maxOutput = unitOutput.Collectible.MaxStackSize;
            // A slot's output must fit in one stack, because CompleteIfReady places it back into
            // that single slot.
            if (slotOutput > maxOutput)
            {
                failureMessage = $"Slot {slotIndex + 1} would make more than {maxOutput} compost. Remove some inputs from that slot.";
                return false;
            }

            var outputStack = unitOutput.Clone();
            outputStack.StackSize = slotOutput;
            totalBatches += slotBatches;
            sealHours = Math.Max(sealHours, recipe.SealHours);
            plans.Add(new CompostInputPlan(slotIndex, ingredient, slot.StackSize, outputStack));
        }

        // With all slots empty, the plan list stays empty and the seal is refused.
        if (plans.Count == 0 || totalBatches == 0)
        {
            failureMessage = "Output:";
            return false;
        }

        return true;
    }

    /// <summary>
    /// One entry per filled slot. QuantityToConsume is the slot's full stack size, because the
    /// stack was checked to be an exact multiple of the batch size.
    /// </summary>
    private sealed class CompostInputPlan
    {
        public CompostInputPlan(int slotIndex, BarrelRecipeIngredient ingredient, int quantityToConsume, ItemStack outputStack)
        {
            SlotIndex = slotIndex;
            Ingredient = ingredient;
            QuantityToConsume = quantityToConsume;
            OutputStack = outputStack;
        }

        public int SlotIndex { get; }
        public BarrelRecipeIngredient Ingredient { get; }
        public int QuantityToConsume { get; }
        public ItemStack OutputStack { get; }
    }

    /// <summary>
    /// Returns the first match in registry order, so when several recipes accept the same stack,
    /// the earliest registered one wins.
    /// </summary>
    private static BarrelRecipe? FindMatchingCompostRecipe(RecipeRegistrySystem registry, ItemStack stack)
    {
        foreach (var recipe in registry.BarrelRecipes)
        {
            if (IsUsableCompostRecipe(recipe) && recipe.Ingredients![0].SatisfiesAsIngredient(stack))
            {
                return recipe;
            }
        }

        return null;
    }

    private void ConsumeInputSlot(CompostInputPlan plan)
    {
        var slot = Inventory![plan.SlotIndex];
        // The whole stack is taken, since the plan consumes every item in the slot.
        slot.TakeOut(plan.QuantityToConsume);
        slot.MarkDirty();
    }

    private int CountFilledSlots()
    {
        int count = 0;
        for (int i = 0; i < Inventory!.Count; i++)
        {
            if (!Inventory[i].Empty)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Runs on the server when a sealed tumbler's crank is used. A refusal because of the cooldown
    /// still broadcasts complete, so that clients undo the animation they started ahead of the
    /// server. A second start during a hold is ignored.
    /// </summary>
    private void TryBeginCrank(IPlayer player)
    {
        if (!IsSneaking(player))
        {
            SendFeedback(player, "Hold Shift and right click the handle to tumble the compost.");
            return;
        }

        if (!CanCrankNow())
        {
            BroadcastCrankAnimationComplete();
            SendFeedback(player, $"The tumbler can be tumbled again in {CrankCooldownRemainingDays():0.0} days.");
            return;
        }

        if (crankInProgress)
        {
            return;
        }

        crankInProgress = true;
        // Resuming from the stored progress lets a previously cancelled hold finish the remaining
        // part of the turn.
        crankInteractionStartProgress = crankAnimationProgress;
        Api.World.PlaySoundAt(new AssetLocation("sounds/block/woodcreak"), Pos, 0.25, player);
        if (Api is ICoreServerAPI sapi)
        {
            sapi.Network.BroadcastBlockEntityPacket(Pos, CrankAnimationStartPacketId, []);
        }

        MarkDirty(true);
    }

    /// <summary>
    /// Moves the finish time one in-game day earlier, but never before now. With 24 hours per day
    /// and now at 100, a finish at 150 becomes 126. A finish at 110 becomes 100, and the
    /// CompleteIfReady call below then ends the batch at once.
    /// </summary>
    private void CompleteCrank(IPlayer player)
    {
        if (!crankInProgress)
        {
            return;
        }

        crankInProgress = false;

        if (!CanCrankNow())
        {
            MarkDirty(true);
            return;
        }

        lastCrankedDay = CurrentDay();
        lastCrankedTotalHours = Api.World.Calendar.TotalHours;
        finishTotalHours = Math.Max(Api.World.Calendar.TotalHours, finishTotalHours - Api.World.Calendar.HoursPerDay);
        crankAnimationProgress = 0;
        crankInteractionStartProgress = 0;
        Api.World.SpawnCubeParticles(Pos, Pos.ToVec3d().Add(0.5, 0.75, 0.5), 0.25f, 8, 0.35f, player);
        BroadcastCrankAnimationComplete();
        CompleteIfReady();
        SendFeedback(player, readyOutputStack != null ? "Compost finished." : GetProgressText());
        MarkDirty(true);
    }

    /// <summary>
    /// Both sides freeze the animation. Only the server clears the hold and tells clients. The
    /// progress is not reset, so the next hold resumes from it.
    /// </summary>
    private void CancelCrank(IPlayer player)
    {
        PauseCrankAnimation();

        if (Api.World.Side != EnumAppSide.Server || !crankInProgress)
        {
            return;
        }

        crankInProgress = false;
        if (Api is ICoreServerAPI sapi)
        {
            sapi.Network.BroadcastBlockEntityPacket(Pos, CrankAnimationCancelPacketId, []);
        }

        MarkDirty(true);
    }

    /// <summary>
    /// The cooldown is a full day of calendar hours since the last crank: cranked at 100 with 24
    /// hours per day, it opens again at 124.
    /// </summary>
    private bool CanCrankNow()
    {
        return Api.World.Calendar.TotalHours - lastCrankedTotalHours >= Api.World.Calendar.HoursPerDay;
    }

    /// <summary>
    /// Clamped at zero once the cooldown has passed; cranked at 100 and now at 112 gives 12 / 24 =
    /// 0.5 days.
    /// </summary>
    private double CrankCooldownRemainingDays()
    {
        double remainingHours = lastCrankedTotalHours + Api.World.Calendar.HoursPerDay - Api.World.Calendar.TotalHours;
        return Math.Max(0, remainingHours / Api.World.Calendar.HoursPerDay);
    }

    private void StartCrankAnimation()
    {
        crankAnimationActive = true;
        movingRenderer?.SetAngleDegrees(crankAnimationProgress * 360f * CrankAnimationRotations);
    }

    /// <summary>
    /// Returns early when already idle at zero, which avoids rebuilding the mesh on repeated
    /// complete packets.
    /// </summary>
    private void StopCrankAnimation()
    {
        if (!crankAnimationActive && Math.Abs(crankAnimationProgress) < 0.001f)
        {
            return;
        }

        crankAnimationActive = false;
        crankAnimationProgress = 0;
        movingRenderer?.SetAngleDegrees(0);
    }

    private void PauseCrankAnimation()
    {
        crankAnimationActive = false;
        movingRenderer?.SetAngleDegrees(crankAnimationProgress * 360f * CrankAnimationRotations);
    }

    private void UpdateCrankProgress(float secondsUsed)
    {
        if (!crankInProgress)
        {
            return;
        }

        // Clamped so that a long hold never pushes progress past one full turn.
        crankAnimationProgress = GameMath.Clamp(crankInteractionStartProgress + secondsUsed / CrankAnimationSeconds, 0, 1);
    }

    private void BroadcastCrankAnimationComplete()
    {
        if (Api is ICoreServerAPI sapi)
        {
            sapi.Network.BroadcastBlockEntityPacket(Pos, CrankAnimationCompletePacketId, []);
        }
    }

    /// <summary>
    /// Each tick adds dt / 3.6. On reaching 1, the parts are reset to angle 0, which matches the
    /// 720 degree end pose.
    /// </summary>
    private void OnClientAnimationTick(float dt)
    {
        if (!crankAnimationActive)
        {
            return;
        }

        crankAnimationProgress += dt / CrankAnimationSeconds;
        if (crankAnimationProgress >= 1f)
        {
            StopCrankAnimation();
            return;
        }

        movingRenderer?.SetAngleDegrees(GameMath.Clamp(crankAnimationProgress, 0, 1) * 360f * CrankAnimationRotations);
    }

    /// <summary>
    /// Either control flag counts as sneaking.
    /// </summary>
    private static bool IsSneaking(IPlayer player)
    {
        return player.Entity.Controls.Sneak || player.Entity.Controls.ShiftKey;
    }

    private static bool IsCrankSelectionBox(int selectionBoxIndex)
    {
        return selectionBoxIndex == CrankProxySelectionBoxIndex;
    }

    private void DisposeMovingRenderer()
    {
        movingRenderer?.Dispose();
        movingRenderer = null;
    }

    /// <summary>
    /// An element whose name matches is kept with its whole subtree. Any other element is kept only
    /// if some descendant matches, and then with its children pruned. The Children arrays of the
    /// elements passed in are reassigned in place.
    /// </summary>
    private static ShapeElement[] FilterShapeElements(ShapeElement[]? elements, Func<string, bool> include)
    {
        if (elements == null)
        {
            return [];
        }

        var filtered = new List<ShapeElement>();
        foreach (var element in elements)
        {
            if (include(element.Name))
            {
                filtered.Add(element);
                continue;
            }

            element.Children = FilterShapeElements(element.Children, include);
            if (element.Children.Length > 0)
            {
                filtered.Add(element);
            }
        }

        return filtered.ToArray();
    }

    /// <summary>
    /// Adds the angle to each matched element without descending into it, so its children turn with
    /// it. The metal bar turns about Y, and the barrel and crank parts turn about X. Barrel parts
    /// always get a fixed pivot, while the other two get one only when their shape lacks it.
    /// </summary>
    private static void ApplyCrankRotation(ShapeElement[]? elements, float angleDegrees)
    {
        if (elements == null)
        {
            return;
        }

        foreach (var element in elements)
        {
            if (IsRotatingAssemblyElement(element.Name))
            {
                if (element.RotationOrigin == null || element.RotationOrigin.Length < 3)
                {
                    element.RotationOrigin = [0.24, -17.7, 0.04];
                }
                element.RotationY += angleDegrees;
            }
            else if (IsBarrelElement(element.Name))
            {
                element.RotationOrigin = [8, 18, 8];
                element.RotationX += angleDegrees;
            }
            else if (IsCrankElement(element.Name))
            {
                if (element.RotationOrigin == null || element.RotationOrigin.Length < 3)
                {
                    element.RotationOrigin = [27, 17.625, 8];
                }
                element.RotationX += angleDegrees;
            }
            else
            {
                ApplyCrankRotation(element.Children, angleDegrees);
            }
        }
    }

    private static bool IsMovingElement(string? name)
    {
        return IsRotatingAssemblyElement(name) || IsBarrelElement(name) || IsCrankElement(name);
    }

    private static bool IsRotatingAssemblyElement(string? name)
    {
        return name == "metal-bar";
    }

    private static bool IsCrankElement(string? name)
    {
        return name == "crank-shaft" || name == "crank-arm" || name == "crank-connector";
    }

    private static bool IsBarrelElement(string? name)
    {
        // Crossbeam parts are excluded before the prefix checks, so a name like "barrel-crossbeam"
        // stays static.
        if (name == null || name.Contains("crossbeam", StringComparison.Ordinal))
        {
            return false;
        }

        return name == "Barrel"
               || name.StartsWith("barrel-", StringComparison.Ordinal)
               || name.StartsWith("left-band-", StringComparison.Ordinal)
               || name.StartsWith("right-band-", StringComparison.Ordinal)
               || name.StartsWith("left-end-", StringComparison.Ordinal)
               || name.StartsWith("right-end-", StringComparison.Ordinal)
               || name == "spit-axle";
    }

    /// <summary>
    /// Runs only on the server, while sealed, once the calendar reaches the finish time. Each
    /// pending output goes into its own slot if that slot is empty, or drops at the block
    /// otherwise. Then the input copies are cleared and the tumbler is unsealed.
    /// </summary>
    private void CompleteIfReady()
    {
        if (!sealedBatch || Api?.World == null || Api.World.Side != EnumAppSide.Server || Api.World.Calendar.TotalHours < finishTotalHours)
        {
            return;
        }

        for (int i = 0; i < pendingOutputStacks.Length; i++)
        {
            var output = pendingOutputStacks[i];
            if (output == null)
            {
                continue;
            }

            var outputSlot = Inventory![i];
            if (outputSlot.Empty)
            {
                outputSlot.Itemstack = output;
                outputSlot.MarkDirty();
            }
            else
            {
                DropStack(output, Pos.ToVec3d().Add(0.5, 0.75, 0.5));
            }

            pendingOutputStacks[i] = null;
            pendingInputStacks[i] = null;
        }

        pendingOutputStack = null;
        sealedBatch = false;
        MarkDirty(true);
    }

    /// <summary>
    /// Accepts only enabled recipes with exactly one ingredient whose output resolves to the
    /// "game:compost" item.
    /// </summary>
    private static bool IsUsableCompostRecipe(BarrelRecipe recipe)
    {
        return recipe.Enabled
               && recipe.Ingredients != null
               && recipe.Ingredients.Length == 1
               && recipe.Output?.ResolvedItemStack?.Collectible?.Code?.ToString() == "game:compost";
    }

    /// <summary>
    /// Takes the first positive value of Quantity, StackSize or Litres, with litres rounded up; for
    /// example 2.5 litres needs 3 items. With none set, one item per batch.
    /// </summary>
    private static int RequiredQuantity(BarrelRecipeIngredient ingredient)
    {
        if (ingredient.Quantity > 0)
        {
            return ingredient.Quantity;
        }

        if (ingredient.StackSize > 0)
        {
            return ingredient.StackSize;
        }

        if (ingredient.Litres > 0)
        {
            return Math.Max(1, (int)Math.Ceiling(ingredient.Litres));
        }

        return 1;
    }

    private static string FormatOutputText(ItemStack stack)
    {
        return $"Output: {stack.StackSize}x {stack.GetName()}";
    }

    /// <summary>
    /// All outputs are compost, so one name with a summed count describes the batch, e.g. 6 and 4
    /// show as "Output: 10x".
    /// </summary>
    private static string FormatOutputText(List<CompostInputPlan> plans)
    {
        if (plans.Count == 1)
        {
            return FormatOutputText(plans[0].OutputStack);
        }

        int totalOutput = 0;
        foreach (var plan in plans)
        {
            totalOutput += plan.OutputStack.StackSize;
        }

        return $"Output: {totalOutput}x {plans[0].OutputStack.GetName()}";
    }

    private string GetProgressText()
    {
        // Clamped at zero; a finish at 580 with now at 100 and 24 hours per day reads 20.0 days.
        double remainingHours = Math.Max(0, finishTotalHours - Api.World.Calendar.TotalHours);
        double remainingDays = remainingHours / Api.World.Calendar.HoursPerDay;
        return $"Composting: {remainingDays:0.0} days remaining";
    }

    private int CurrentDay()
    {
        return (int)Math.Floor(Api.World.Calendar.TotalDays);
    }

    /// <summary>
    /// Whatever the player's inventory cannot take drops at the block, and the open sound plays
    /// either way.
    /// </summary>
    private void GiveOrDrop(IPlayer player, ItemStack stack)
    {
        if (!player.InventoryManager.TryGiveItemstack(stack, true))
        {
            DropStack(stack, Pos.ToVec3d().Add(0.5, 0.75, 0.5));
        }

        Api.World.PlaySoundAt(new AssetLocation("sounds/block/barrelopen"), Pos, 0.25, player);
    }

    private void DropStack(ItemStack? stack, Vec3d pos)
    {
        if (stack == null)
        {
            return;
        }

        Api.World.SpawnItemEntity(stack, pos);
    }

    private void DropPendingOutputs(Vec3d pos)
    {
        for (int i = 0; i < pendingOutputStacks.Length; i++)
        {
            DropStack(pendingOutputStacks[i], pos);
            pendingOutputStacks[i] = null;
        }
    }

    private void DropPendingInputs(Vec3d pos)
    {
        for (int i = 0; i < pendingInputStacks.Length; i++)
        {
            DropStack(pendingInputStacks[i], pos);
            pendingInputStacks[i] = null;
        }
    }

    private void ClearPendingOutputs()
    {
        for (int i = 0; i < pendingOutputStacks.Length; i++)
        {
            pendingOutputStacks[i] = null;
        }
    }

    private void ClearPendingInputs()
    {
        for (int i = 0; i < pendingInputStacks.Length; i++)
        {
            pendingInputStacks[i] = null;
        }
    }

    private bool NoPendingSlotOutputs()
    {
        for (int i = 0; i < pendingOutputStacks.Length; i++)
        {
            if (pendingOutputStacks[i] != null)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Does nothing on the client; on the server the message appears as an in-game error under the
    /// inventory class name.
    /// </summary>
    private void SendFeedback(IPlayer player, string message)
    {
        if (Api is ICoreServerAPI sapi && player is IServerPlayer splayer)
        {
            sapi.SendIngameError(splayer, InventoryClassName, message);
        }
    }
}
