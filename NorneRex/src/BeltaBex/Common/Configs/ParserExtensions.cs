/*
 * Creates bounded float and double argument parsers whose final false marks the argument as not
 * mandatory, so the command also runs without a value.
 */
using Vintagestory.API.Common;

namespace BeltaBex.Common.Configs;

public static class ParserExtensions
{
    public static FloatArgParser OptionalFloatRange(string argName, float min, float max)
    {
        return new FloatArgParser(argName, min, max, false);
    }
    
    public static DoubleArgParser OptionalDoubleRange(string argName, double min, double max)
    {
        return new DoubleArgParser(argName, min, max, false);
    }
}
