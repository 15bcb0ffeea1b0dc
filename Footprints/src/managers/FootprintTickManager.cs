/*
 * One shared tick listener drives the step logic of every registered animal behavior. Behaviors
 * add and remove themselves through Register and Unregister, Start installs the listener and Stop
 * removes it and forgets all behaviors.
 */
using Footprints.src.behaviors.client;
using System.Collections.Generic;
using Vintagestory.API.Client;

namespace Footprints.src.managers
{
    /// <summary>
    /// Ticks the footprint behaviors of the moving animals from one client tick listener.
    /// </summary>
    public static class FootprintTickManager
    {
        public const int IntervalMs = 50;

        private static readonly HashSet<EntityFootprintsBehavior> registered = new();
        private static ICoreClientAPI capi;
        /// <summary>
        /// -1 means no listener is installed, so Stop is harmless when Start never ran.
        /// </summary>
        private static long listenerId = -1;

        public static void Start(ICoreClientAPI api)
        {
            capi = api;
            listenerId = api.Event.RegisterGameTickListener(Tick, IntervalMs);
        }

        public static void Stop()
        {
            if (listenerId >= 0) capi.Event.UnregisterGameTickListener(listenerId);
            listenerId = -1;
            registered.Clear();
        }

        public static void Register(EntityFootprintsBehavior behavior) => registered.Add(behavior);

        public static void Unregister(EntityFootprintsBehavior behavior) => registered.Remove(behavior);

        private static void Tick(float dt)
        {
            // Iterates over a copy so a behavior can register or unregister during its own tick
            // without breaking the enumeration.
            foreach (var behavior in new List<EntityFootprintsBehavior>(registered)) behavior.GlobalStepTick(dt);
        }
    }
}
