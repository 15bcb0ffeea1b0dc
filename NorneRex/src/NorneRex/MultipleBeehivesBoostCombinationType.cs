/*
 * Chooses how GetBeehiveBoostEffectiveness combines several hives: Max takes the strongest, and
 * Additive sums them up to a cap of 1.
 */
namespace NorneRex;

public enum MultipleBeehivesBoostCombinationType {
	Additive,
	Max,
}
