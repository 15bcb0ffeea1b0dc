/*
 * Marks a config property for chat-command exposure, with a side flag, numeric bounds and allowed
 * strings.
 */
namespace BeltaBex.Common.Configs;

[AttributeUsage(AttributeTargets.Property)]
public class ConfigCommandAttribute(bool serverSide) : Attribute
{
    public bool ServerSide { get; } = serverSide;
    public double Min { get; set; }
    public double Max { get; set; }
    public string[] AllowedValues { get; set; } = [];
}
