/*
 * Three verbosity modes, named client-side, server-recommended and server-forced.
 */
namespace NorneRex;

public enum InformationVerbosityServerSideType {
	ClientSide,
	ServerRecommended,
	ServerForced,
}
