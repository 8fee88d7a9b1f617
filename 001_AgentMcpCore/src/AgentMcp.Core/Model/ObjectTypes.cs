/*
 * Maps the numeric device object type codes to lowercase names, with "unknown" for any other
 * value.
 */
namespace AgentMcp.Core.Model;

/// <summary>Device object type (OT) values.</summary>
public static class ObjectTypes
{
    public const int Microphone = 1;
    public const int Camera = 2;

    public static string Name(int ot) => ot switch
    {
        Microphone => "microphone",
        Camera => "camera",
        _ => "unknown",
    };
}
