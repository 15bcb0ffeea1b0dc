/*
 * Names three swarm phases: building a swarm, hanging out, and migrating to a new hive.
 */
namespace BeltaBex.Common;

public enum SwarmState {
	BuildingSwarm,
	HangingOut,
	MigratingToNewHive,
}
