/*
 * Declares an empty Vintage Story mod system that overrides no base-class members.
 */
using Vintagestory.API.Common;

namespace zalmevik
{
    public class zalmevikModSystem : ModSystem
    {
    }
}
