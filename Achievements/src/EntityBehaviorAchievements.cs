/*
 * Keeps a player's unlocked achievements in a watched tree attribute on the entity, and passes
 * unlocks between client and server using one entity packet id. A client call to UnlockAchievement
 * sends the achievement ID to the server. The server's OnReceivedClientPacket then calls
 * UnlockAchievement again on the server side, where the achievement is marked, rewards are
 * granted, the unlock is announced and the completionist check runs. Announcements go through the
 * mod system, with a fallback packet of name plus ID that OnReceivedServerPacket turns into a chat
 * line.
 */
using System.Linq;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.API.Config;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using ProtoBuf;
namespace Achievements;

/// <summary>
/// Protobuf payload handed to AchievementsModSystem.SendAchievementUnlockMessage; the ProtoMember
/// numbers fix each field's wire tag.
/// </summary>
[ProtoContract]
public class AchievementUnlockMessage
{
    [ProtoMember(1)]
    public string PlayerName = "";
    [ProtoMember(2)]
    public string PlayerUid = "";
    [ProtoMember(3)]
    public string AchievementId = "";
}

// Holds the achievement data and updates the client when an achievement is unlocked.
internal class EntityBehaviorAchievements : EntityBehavior
{
    private const string AttributeKey = "achievements";
    /// <summary>
    /// The same id is used in both directions, but the payload differs: client to server carries
    /// only the achievement ID, server to client carries the player name, a newline, then the ID.
    /// </summary>
    private const int PacketId = 10101010;

    // Constructor and initializer.
    public EntityBehaviorAchievements(Entity entity) : base(entity) { }
    public override void Initialize(EntityProperties properties, JsonObject typeAttributes)
    {
        base.Initialize(properties, typeAttributes);
        // The tree is created only when missing, so progress already stored on the entity is kept.
        if (entity.WatchedAttributes.GetTreeAttribute(AttributeKey) == null)
        {
            entity.WatchedAttributes.SetAttribute(AttributeKey, new TreeAttribute());
        }
    }
    public override string PropertyName() => AttributeKey;

    // Resets player's achievements attribute.
    public void ResetAchievements()
    {
        entity.WatchedAttributes.SetAttribute(AttributeKey, new TreeAttribute());
        // Marking the path dirty makes the replaced empty tree sync to clients.
        entity.WatchedAttributes.MarkPathDirty(AttributeKey);
    }

    // Unlocks an achievement for the player.
    // On the server the achievement data is modified directly; on the client a packet asks the server to do it.
    public void UnlockAchievement(Achievement achievement)
    {
        if (achievement == null) { return; }
        // An achievement already got stops here on either side, so no duplicate packet, reward or
        // message follows.
        if (achievement.IsAchievementGot(entity)) { return; }
        if (entity.Api.Side == EnumAppSide.Server)
        {
            // Marked before the completionist check so this unlock counts toward it, and so a
            // repeated call returns at the check above.
            achievement.SetAchievementGot(entity, true);
            AchievementRewards.Grant(achievement, entity);
            SendUnlockMessage(achievement);
            if (AreVanillaCompletionistRequirementsMet()) { Achievements.completionist.UnlockAchievement(entity); }
        }
        else if (entity.Api is Vintagestory.API.Client.ICoreClientAPI clientApi)
        {
            clientApi.Network.SendEntityPacket(entity.EntityId, PacketId, Encoding.UTF8.GetBytes(achievement.GetAchievementID()));
        }

    }

    /// <summary>
    /// True when every achievement whose mod ID equals AttributeKey, except the completionist
    /// itself, is got; All also returns true when no such achievement exists.
    /// </summary>
    private bool AreVanillaCompletionistRequirementsMet()
    {
        return Achievements.GetAllAchievements()
            .Where(achievement => achievement.GetModID() == AttributeKey)
            .Where(achievement => achievement.GetAchievementID() != Achievements.completionist.GetAchievementID())
            .All(achievement => achievement.IsAchievementGot(entity));
    }

    private void SendUnlockMessage(Achievement achievement)
    {
        if (entity.Api is not ICoreServerAPI sapi) return;
        var player = (entity as EntityPlayer)?.Player;
        var playerName = player?.PlayerName ?? entity.GetName();
        var playerUid = player?.PlayerUID ?? "";
        // Null when the entity has no server player, in which case no fallback packet can be sent.
        var targetPlayer = player as IServerPlayer;
        var message = new AchievementUnlockMessage
        {
            PlayerName = playerName,
            PlayerUid = playerUid,
            AchievementId = achievement.GetAchievementID()
        };
        // The fallback packet is sent only when the mod system call returns false, and only to the
        // unlocking player.
        if (!AchievementsModSystem.SendAchievementUnlockMessage(message, targetPlayer, sapi) &&
            targetPlayer is not null)
        {
            sapi.Network.SendEntityPacket(targetPlayer, entity.EntityId, PacketId, Encoding.UTF8.GetBytes(playerName + "\n" + achievement.GetAchievementID()));
        }
    }

    // The server packet which is sent here from UnlockAchievement.
    public override void OnReceivedClientPacket(IServerPlayer player, int packetid, byte[] data, ref EnumHandling handled)
    {
        // Only requests from the player who owns this entity are acted on, and UnlockAchievement
        // still re-checks everything on the server.
        if (packetid == PacketId && player.Entity == entity)
        {
            var achievement = Achievements.GetAchievementFromID(Encoding.UTF8.GetString(data));
            if (achievement != null)
            {
                UnlockAchievement(achievement);
            }

        }
        base.OnReceivedClientPacket(player, packetid, data, ref handled);
    }

    // The client packet which is sent back from the server packet.
    public override void OnReceivedServerPacket(int packetid, byte[] data, ref EnumHandling handled)
    {
        if (packetid == PacketId)
        {
            // Split at the first newline only, so the ID part stays whole; a payload without a
            // newline gives one part and is ignored below.
            var payload = Encoding.UTF8.GetString(data).Split('\n', 2);
            if (payload.Length == 2 && entity.World.Api is Vintagestory.API.Client.ICoreClientAPI clientAPI)
            {
                var achievement = Achievements.GetAchievementFromID(payload[1]);
                if (achievement != null) {
                    // A name matching the local player picks the first-person message; any other
                    // name picks the message that names that player.
                    if (payload[0] == clientAPI.World.Player.PlayerName)
                    {
                        clientAPI.ShowChatMessage("<font color=\"#efcc00\"><strong>" + Lang.Get("achievements:playerunlockedachievement", achievement.GetReadableName()) + "</strong></font>");
                    } 
                    else
                    {
                        clientAPI.ShowChatMessage("<font color=\"#efcc00\"><strong>" + Lang.Get("achievements:otherunlockedachievement", payload[0], achievement.GetReadableName()) + "</strong></font>");
                    }
                }
            }
        }
        
        // The packet is passed on to the next entity behavior.
        base.OnReceivedServerPacket(packetid, data, ref handled);
    }
}
