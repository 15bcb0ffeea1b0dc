/*
 * Holds a tester flag and an optional mod version string.
 */
using ProtoBuf;

namespace NorneRex;

public class MetaConfig
{
    public bool IsTester { get; set; }
    public string? ModVersion { get; set; }
}
