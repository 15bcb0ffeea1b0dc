/*
 * Registers the mod's sacked-sapling block entities, the burlap sack block and the sack's block
 * entity with the game at startup so that block definitions can attach them by code; the server
 * and client hooks do no work.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using dorvetro.src.treegrowth.sackedsaplings;
using dorvetro.src.treegrowth.burlapsack;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using static System.Net.Mime.MediaTypeNames;

namespace dorvetro
{
    public class dorvetroModSystem : ModSystem
    {
        /// <summary>
        /// Start runs on both client and server, so every registration here exists on each side.
        /// Each code is the mod id joined to a name with a dot, and a block's JSON must use exactly
        /// that string to attach the class.
        /// </summary>
        public override void Start(ICoreAPI api)
        {
            base.Start(api);
            // The shared base class has its own code, so a block can use it directly without a
            // species subclass.
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".saplingsackedbase", typeof(saplingsackedbase));

            api.RegisterBlockEntityClass(Mod.Info.ModID + ".oaksaplingsacked", typeof(oaksaplingsacked));
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".walnutsaplingsacked", typeof(walnutsaplingsacked));
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".purpleheartsaplingsacked", typeof(purpleheartsaplingsacked));
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".kapoksaplingsacked", typeof(kapoksaplingsacked));
            
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".maplesaplingsacked", typeof(maplesaplingsacked));
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".ebonysaplingsacked", typeof(ebonysaplingsacked));
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".crimsonsaplingsacked", typeof(crimsonsaplingsacked));

            api.RegisterBlockEntityClass(Mod.Info.ModID + ".larchsaplingsacked", typeof(larchsaplingsacked));
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".pinesaplingsacked", typeof(pinesaplingsacked));
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".redwoodsaplingsacked", typeof(redwoodsaplingsacked));
            // This is the only block class registered here; every other call registers a block
            // entity class, including the sack's entity on the next line.
            api.RegisterBlockClass(Mod.Info.ModID + ".burlapsack", typeof(burlapsack));
            api.RegisterBlockEntityClass(Mod.Info.ModID + ".baseburlapsackBE", typeof(baseburlapsackBE));

           
        }
        /// <summary>
        /// No server-only setup is needed.
        /// </summary>
        public override void StartServerSide(ICoreServerAPI api)
        {
            
        }

        /// <summary>
        /// No client-only setup is needed.
        /// </summary>
        public override void StartClientSide(ICoreClientAPI api)
        {
            
        }
    }
}
