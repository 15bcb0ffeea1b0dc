using Vintagestory.API.Common;

namespace BeltaBex.Common.Configs;

public static class ParserExtensions
{
    /// <summary>
    /// The fourth argument false marks the argument as optional, so the handler can report the
    /// current value when it is left out.
    /// </summary>
    public static FloatArgParser OptionalFloatRange(string argName, float min, float max)
    {
        return new FloatArgParser(argName, min, max, false);
    }
    
    public static DoubleArgParser OptionalDoubleRange(string argName, double min, double max)
    {
        return new DoubleArgParser(argName, min, max, false);
    }
}
