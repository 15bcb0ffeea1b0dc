/*
 * Connects an achievements feature to the game's mod lifecycle: built-in achievements are set up
 * first, then the config is loaded and Harmony patches are applied, and JSON achievements are read
 * once assets are loaded. On the server it matches block place and break events against JSON
 * criteria to unlock achievements, and registers an admin reset command. Unlock notices go out
 * over a channel kept in a static field, so the static send method can reach it. On the client
 * those notices become chat lines, and a hotkey toggles the journal dialog. The static config is
 * read by both sides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using achievements.Achievements.JsonLoader;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Achievements;

public class AchievementsModSystem : ModSystem
{
	private const string HarmonyId = "achievements";
	private const string NetworkChannelName = "achievements";
	private const string AdminCommandName = "achievements";
	/// <summary>
	/// Asset category that LoadJsonAchievements uses to find achievement files through its Code.
	/// </summary>
	public static readonly AssetCategory achievements = new AssetCategory("achievements", true, EnumAppSide.Universal);

	/// <summary>
	/// Holds defaults until TryLoadConfig replaces it in Start; StartClientSide later reads the
	/// journal key from it.
	/// </summary>
	internal static AchievementsConfig config = new AchievementsConfig();
	/// <summary>
	/// Static so the static SendAchievementUnlockMessage can use it; null before server start and
	/// after Dispose.
	/// </summary>
	private static IServerNetworkChannel serverChannel;
	private Harmony patcher;

	private ICoreClientAPI capi;
	private ICoreServerAPI sapi;

	private AchievementsJournal achievementsJournal;

	internal static ILogger logger;

	public override void StartPre(ICoreAPI api)
	{
		AchievementsModSystem.logger = api.Logger;
		// Built-in achievements are set up here, ahead of the JSON achievements added in
		// AssetsLoaded.
		Achievements.SetupAchievements();
	}

	public override void Start(ICoreAPI api)
	{
		TryLoadConfig(api);
		this.patcher = new Harmony(HarmonyId);
		// Applies only the patches tagged with this category; Dispose removes them by the same id.
		this.patcher.PatchCategory(HarmonyId);
		// The unlock calls and the reset command find per-player achievement data through
		// GetBehavior on this class.
		api.RegisterEntityBehaviorClass("achievements", typeof(EntityBehaviorAchievements));
	}

	public override void AssetsLoaded(ICoreAPI api)
	{
		this.LoadJsonAchievements(api);
	}

	public override void StartClientSide(ICoreClientAPI api)
	{
		this.capi = api;

		// The channel name and message type must match the server's registration, or no unlock
		// messages arrive.
		IClientNetworkChannel channel = this.capi.Network.RegisterChannel(NetworkChannelName);
		channel.RegisterMessageType<AchievementUnlockMessage>();
		channel.SetMessageHandler<AchievementUnlockMessage>(OnAchievementUnlockMessage);

		// The config stores the key as a number, which is cast to GlKeys here.
		this.capi.Input.RegisterHotKey("ach-journal", Lang.Get("achievements:ach-journal"), (GlKeys)AchievementsModSystem.config.AchievementsJournalMenuKey, HotkeyType.GUIOrOtherControls);
		this.capi.Input.SetHotKeyHandler("ach-journal", OnAchievementsJournalHotkey);
		this.capi.Event.IsPlayerReady += Event_IsPlayerReady;
	}

	public override void StartServerSide(ICoreServerAPI api)
	{
		base.StartServerSide(api);
		this.sapi = api;

		serverChannel = api.Network.RegisterChannel(NetworkChannelName);
		serverChannel.RegisterMessageType<AchievementUnlockMessage>();

		api.Event.BreakBlock += Event_BreakBlock;
		api.Event.DidPlaceBlock += Event_DidPlaceBlock;
		this.RegisterAdminCommands(api);
	}

	/// <summary>
	/// Returns false only when no server channel exists; otherwise true, even when nothing was
	/// sent, for example with no players online, or with broadcasting off and a null player.
	/// </summary>
	internal static bool SendAchievementUnlockMessage(AchievementUnlockMessage message, IServerPlayer unlockedByPlayer, ICoreServerAPI api)
	{
		if (serverChannel is null)
		{
			return false;
		}

		if (AchievementsModSystem.config.SendAchievementGotMessageToAllPlayers)
		{
			List<IServerPlayer> receivers = new();

			// Only server-side players are collected, because SendPacket takes IServerPlayer
			// receivers.
			foreach (IPlayer receiverPlayer in api.World.AllOnlinePlayers)
			{
				if (receiverPlayer is IServerPlayer serverPlayer)
				{
					receivers.Add(serverPlayer);
				}
			}

			if (receivers.Count > 0)
			{
				serverChannel.SendPacket(message, receivers.ToArray());
			}
		}
		else if (unlockedByPlayer is not null)
		{
			serverChannel.SendPacket(message, unlockedByPlayer);
		}

		return true;
	}

	private void OnAchievementUnlockMessage(AchievementUnlockMessage message)
	{
		if (this.capi is null)
		{
			return;
		}

		// Messages with an unknown achievement id are dropped without any chat output.
		Achievement achievement = Achievements.GetAchievementFromID(message.AchievementId);
		if (achievement is null)
		{
			return;
		}

		// Comparing against the local player's UID picks the wording; the own-unlock text takes
		// one argument and the other-player text takes two, the name and then the achievement.
		string languageKey = message.PlayerUid == this.capi.World.Player.PlayerUID
			? "achievements:playerunlockedachievement"
			: "achievements:otherunlockedachievement";

		object[] args = message.PlayerUid == this.capi.World.Player.PlayerUID
			? new object[] { achievement.GetReadableName() }
			: new object[] { message.PlayerName, achievement.GetReadableName() };

		this.capi.ShowChatMessage("<font color=\"#efcc00\"><strong>" + Lang.Get(languageKey, args) + "</strong></font>");
	}

	/// <summary>
	/// Each code in an achievement's criteriaData is matched with wildcards against the placed
	/// stack's collectible, and any match unlocks that achievement for the placer.
	/// </summary>
	private void Event_DidPlaceBlock(IServerPlayer byPlayer, int oldblockId, BlockSelection blockSel, ItemStack withItemStack)
	{
		if (withItemStack?.Collectible is null)
		{
			return;
		}

		try
		{
			// Are any of these "Place any block" achievements?
			foreach (AchievementJson achievementJson in Achievements.GetCriteriaList(AchievementJsonCriteria.PlaceAnyBlock))
			{
				foreach (string blockCode in achievementJson.criteriaData)
				{
					if (withItemStack.Collectible.WildCardMatch(new AssetLocation(blockCode)))
					{
						AchievementsApi.UnlockAchievementForPlayer(achievementJson.id, byPlayer.Entity);
					}
				}
			}

			// Placing the meteoric iron anvil is checked by exact path and unlocks the built-in
			// firstIron achievement.
			if (withItemStack.Collectible.Code.Path == "anvil-meteoriciron")
			{
				byPlayer.Entity.GetBehavior<EntityBehaviorAchievements>()?.UnlockAchievement(Achievements.firstIron);
			}

			// Primitive Survival integration: placed Spirit Animal.
			if (AchievementsPatches.IsPrimitiveSurvivalSpiritAnimalCollectible(withItemStack.Collectible))
			{
				AchievementsApi.UnlockAchievementForPlayer("psmyspiritanimal", byPlayer.Entity);
			}
		}
		catch
		{
			// Fail silently for the user's sake.
		}
	}
	/// <summary>
	/// Same matching as placement, but against the broken block rather than an item stack.
	/// </summary>
	private void Event_BreakBlock(IServerPlayer byPlayer, BlockSelection blockSel, ref float dropQuantityMultiplier, ref EnumHandling handling)
	{
		if (blockSel?.Block is null)
		{
			return;
		}

		try
		{
			// Are any of these "Destroy any block" achievements?
			foreach (AchievementJson achievementJson in Achievements.GetCriteriaList(AchievementJsonCriteria.DestroyAnyBlock))
			{
				foreach (string blockCode in achievementJson.criteriaData)
				{
					if (blockSel.Block.WildCardMatch(new AssetLocation(blockCode)))
					{
						AchievementsApi.UnlockAchievementForPlayer(achievementJson.id, byPlayer.Entity);
					}
				}
			}
		}
		catch
		{
			// Fail silently.
		}
	}

	private void RegisterAdminCommands(ICoreServerAPI api)
	{
		// Drops any command already registered under this name before creating it; if the API type
		// has no such non-public method, nothing happens.
		TryUnregisterCommand(api.ChatCommands, AdminCommandName);

		// Bare /achievements or /ach prints usage; reset ignores extra arguments so
		// ResolveResetTarget can read the raw remaining text itself.
		api.ChatCommands.Create(AdminCommandName)
			.WithDescription(GetCommandText(Lang.CurrentLocale, "command-achievements-desc", "Achievement administration commands."))
			.RequiresPrivilege(Privilege.commandplayer)
			.WithRootAlias("ach")
			.HandleWith(args => TextCommandResult.Success(GetCommandText(args.LanguageCode, "command-achievements-usage", "Usage: /achievements reset [player]")))
			.BeginSubCommand("reset")
				.WithDescription(GetCommandText(Lang.CurrentLocale, "command-achievements-reset-desc", "Reset achievements for yourself or for an online player."))
				.RequiresPrivilege(Privilege.commandplayer)
				.IgnoreAdditionalArgs()
				.HandleWith(this.HandleResetAchievementsCommand)
			.EndSubCommand()
			.Validate();
	}

	private TextCommandResult HandleResetAchievementsCommand(TextCommandCallingArgs args)
	{
		IPlayer targetPlayer = this.ResolveResetTarget(args, out string errorMessage);

		if (targetPlayer is null)
		{
			return TextCommandResult.Error(errorMessage ?? GetCommandText(args.LanguageCode, "command-achievements-reset-failed", "Could not reset achievements."));
		}

		if (targetPlayer.Entity is null)
		{
			return TextCommandResult.Error(GetCommandText(args.LanguageCode, "command-achievements-reset-notready", "Player '{0}' is not fully loaded right now.", targetPlayer.PlayerName));
		}

		// Counted before the reset so the reply can report how many were held; for example, three
		// held gives "Reset 3 achievements for your player."
		int achievementCountBeforeReset = Achievements.GetAllAchievements().Count(achievement => achievement.IsAchievementGot(targetPlayer.Entity));
		EntityBehaviorAchievements achievementsBehavior = targetPlayer.Entity.GetBehavior<EntityBehaviorAchievements>();

		if (achievementsBehavior is null)
		{
			return TextCommandResult.Error(GetCommandText(args.LanguageCode, "command-achievements-reset-nobehavior", "Achievement data for player '{0}' is unavailable.", targetPlayer.PlayerName));
		}

		achievementsBehavior.ResetAchievements();

		// A console caller has no Player, so the null UID never matches and the other-player reply
		// is used.
		if (args.Caller.Player?.PlayerUID == targetPlayer.PlayerUID)
		{
			return TextCommandResult.Success(GetCommandText(args.LanguageCode, "command-achievements-reset-self", "Reset {0} achievements for your player.", achievementCountBeforeReset));
		}

		return TextCommandResult.Success(GetCommandText(args.LanguageCode, "command-achievements-reset-other", "Reset {0} achievements for player {1}.", achievementCountBeforeReset, targetPlayer.PlayerName));
	}

	/// <summary>
	/// With no argument the caller is the target; from the console a name is then required.
	/// </summary>
	private IPlayer ResolveResetTarget(TextCommandCallingArgs args, out string errorMessage)
	{
		errorMessage = null;
		// PopAll takes all remaining raw text, so a name containing spaces stays whole.
		string requestedPlayer = args.RawArgs.PopAll()?.Trim();

		if (string.IsNullOrWhiteSpace(requestedPlayer))
		{
			if (args.Caller.Player is not null)
			{
				return args.Caller.Player;
			}

			errorMessage = GetCommandText(args.LanguageCode, "command-achievements-reset-playerrequired", "From the server console, you must specify an online player.");
			return null;
		}

		// Only online players are searched, by name or UID ignoring case, and the first match
		// wins; a null sapi yields null and the not-found error.
		IPlayer targetPlayer = this.sapi?.World.AllOnlinePlayers.FirstOrDefault(player =>
			player.PlayerName.Equals(requestedPlayer, StringComparison.OrdinalIgnoreCase)
			|| player.PlayerUID.Equals(requestedPlayer, StringComparison.OrdinalIgnoreCase));

		if (targetPlayer is not null)
		{
			return targetPlayer;
		}

		errorMessage = GetCommandText(args.LanguageCode, "command-achievements-reset-notfound", "Online player '{0}' was not found.", requestedPlayer);
		return null;
	}

	/// <summary>
	/// A result equal to the key is treated as a missing translation and the fallback is used
	/// instead; for example, "Online player '{0}' was not found." with "abc" gives "Online player
	/// 'abc' was not found."
	/// </summary>
	private static string GetCommandText(string languageCode, string key, string fallback, params object[] args)
	{
		string localizationKey = "achievements:" + key;
		string localization = Lang.GetL(languageCode ?? Lang.CurrentLocale, localizationKey, args);
		if (localization != localizationKey)
		{
			return localization;
		}

		// A fallback with no arguments is returned as is, so its braces are never parsed by
		// string.Format.
		return args.Length == 0 ? fallback : string.Format(fallback, args);
	}

	/// <summary>
	/// Looks up a non-public instance method by name; when it is absent, the null MethodInfo skips
	/// the call.
	/// </summary>
	private static void TryUnregisterCommand(IChatCommandApi chatCommands, string commandName)
	{
		MethodInfo unregisterCommand = chatCommands.GetType().GetMethod("UnregisterCommand", BindingFlags.Instance | BindingFlags.NonPublic);
		unregisterCommand?.Invoke(chatCommands, new object[] { commandName });
	}

	/// <summary>
	/// Each asset is either a single achievement object or an array of them. Each entry is read
	/// with its file's domain, tagged with that domain and filtered by required mod, then the
	/// survivors go to the registry as one list.
	/// </summary>
	public void LoadJsonAchievements(ICoreAPI api)
	{
		//Load json achievements
		var files = api.Assets.GetMany<JToken>(api.Logger, achievements.Code);
		int loaded = 0;

		var loadedAchievements = new List<AchievementJson>();

		foreach (var file in files)
		{
			// A bad entry is logged and skipped while the rest still load; tokens that are neither
			// object nor array are passed over without a log line.
			if (file.Value is JObject)
			{
				try
				{
					var achievement = file.Value.ToObject<AchievementJson>(file.Key.Domain) ?? throw new InvalidOperationException("Achievement json resolved to null.");
					achievement.SetModDomain(file.Key.Domain);
					if (!ShouldLoadAchievement(api, achievement))
					{
						continue;
					}

					loadedAchievements.Add(achievement);
					loaded++;
				}
				catch
				{
					api.World.Logger.Error("Failed to load an achievement inside " + file.Key + "!");
				}
				continue;
			}

			if (file.Value is JArray)
			{
				foreach (var entry in file.Value)
				{
					try
					{
						var achievement = entry.ToObject<AchievementJson>(file.Key.Domain) ?? throw new InvalidOperationException("Achievement json resolved to null.");
						achievement.SetModDomain(file.Key.Domain);
						if (!ShouldLoadAchievement(api, achievement))
						{
							continue;
						}

						loadedAchievements.Add(achievement);
						loaded++;
					}
					catch
					{
						api.World.Logger.Error("Failed to load an achievement inside " + file.Key + "!");
					}
				}
			}
		}

		Achievements.SetupLoadedJsonAchievements(api, loadedAchievements);

		// "loaded" counts achievements and files.Count counts files. For example, two files
		// holding 1 and 4 valid entries log "5 achievements loaded from 2 files".
		api.World.Logger.Event("{0} achievements loaded from {1} files", loaded, files.Count);
		api.World.Logger.StoryEvent(Lang.Get("Great tasks..."));
	}

	/// <summary>
	/// An empty or whitespace requiredModId loads the achievement unconditionally; otherwise it
	/// loads only when that mod is enabled.
	/// </summary>
	private static bool ShouldLoadAchievement(ICoreAPI api, AchievementJson achievement)
	{
		if (string.IsNullOrWhiteSpace(achievement.requiredModId))
		{
			return true;
		}

		return api.ModLoader.IsModEnabled(achievement.requiredModId);
	}

	/// <summary>
	/// Always returns true; its only effect is a chat line naming the configured journal key.
	/// </summary>
	private bool Event_IsPlayerReady(ref EnumHandling handling)
	{
		if (this.capi is null)
		{
			return true;
		}

		// Show Achievements Journal keyboard shortcut
		this.capi.ShowChatMessage(Lang.Get("achievements:show-ach-journal", ((GlKeys)AchievementsModSystem.config.AchievementsJournalMenuKey).ToString()));

		return true;
	}

	/// <summary>
	/// Toggles the journal: if one is tracked it is closed and cleared, otherwise a new one is
	/// created and opened. Returns false only when there is no client API.
	/// </summary>
	private bool OnAchievementsJournalHotkey(KeyCombination comb)
	{
		if (this.capi is null)
		{
			return false;
		}

		if (this.achievementsJournal is not null)
		{
			this.achievementsJournal.TryClose();
			this.achievementsJournal = null;
			return true;
		}

		this.achievementsJournal = new AchievementsJournal(this.capi);
		// Clearing the field on close keeps the toggle right when the dialog is closed some other
		// way, including by itself inside TryOpen.
		this.achievementsJournal.OnClosed += () =>
		{
			this.achievementsJournal = null;
		};
		this.achievementsJournal.TryOpen();

		return true;
	}

	/// <summary>
	/// A missing config yields defaults that are also written to disk; a read exception yields
	/// defaults in memory only, leaving the existing file as it is.
	/// </summary>
	private void TryLoadConfig(ICoreAPI api)
	{
		try
		{
			AchievementsModSystem.config = api.LoadModConfig<AchievementsConfig>("achievementsconfig.json");
			if (AchievementsModSystem.config == null)
			{
				AchievementsModSystem.config = new AchievementsConfig();
				api.StoreModConfig(AchievementsModSystem.config, "achievementsconfig.json");
			}
		}
		catch
		{
			api.Logger.Error("[Achievements] Could not load achievements config. Loading default settings instead.");
			AchievementsModSystem.config = new AchievementsConfig();
		}
	}

	public override void Dispose()
	{
		base.Dispose();

		// After this, SendAchievementUnlockMessage returns false instead of using a stale channel.
		serverChannel = null;
		this.patcher?.UnpatchAll(HarmonyId);
	}
}
