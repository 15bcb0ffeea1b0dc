/*
 * Contract for objects that expose a Vintage Story Mod instance through one read-only property.
 */
using Vintagestory.API.Common;

namespace BeltaBex.Common;

public interface IModEntity {
	Mod Mod { get; }
}
