// Stand-in for the host game's API, written from the parts' calls.
namespace Vintagestory.GameContent
{
    public class FruitTreeTypeProperties
    {
    }
}
