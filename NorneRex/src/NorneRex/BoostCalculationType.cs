/*
 * Selects how GetPopulationBoostScale maps bee population to a boost: full, linear, or log-curved
 * with k = 10.
 */
namespace NorneRex;

public enum BoostCalculationType {
	Full,
	LinearPopulation,
	NormalizedLogk10Population,
}
