namespace BeltaBex.Common.Configs;

[AttributeUsage(AttributeTargets.Property)]
public class ConfigCommandAttribute(bool serverSide) : Attribute
{
    public bool ServerSide { get; } = serverSide;
    
    /// <summary>
    /// Bounds are ignored for bool and string properties.
    /// </summary>
    public double Min { get; set; }
    public double Max { get; set; }
    
    public string[] AllowedValues { get; set; } = [];
}
