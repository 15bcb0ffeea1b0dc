// Stand-in for the host game's API, written from the parts' calls.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.GameContent
{
    /// <summary>A bed: a player lying in it is mounted on it.</summary>
    public class BlockEntityBed : BlockEntity, IMountableSeat
    {
        public Entity Entity => null;
    }

    /// <summary>Skipping the night: only when every online player lies in a bed.</summary>
    public class ModSleeping : ModSystem
    {
        private ICoreAPI api;

        public override void Start(ICoreAPI api) { this.api = api; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool AreAllPlayersSleeping()
        {
            IPlayer[] players = api.World.AllOnlinePlayers;
            return players.Length > 0 && players.All(p => p.Entity?.MountedOn is BlockEntityBed);
        }
    }
}
