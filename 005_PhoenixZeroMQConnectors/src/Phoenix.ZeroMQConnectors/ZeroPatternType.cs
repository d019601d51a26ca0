/*
 * Selects how the receiver answers a command: with an acknowledgement only, or with a handler
 * reply.
 */
namespace Phoenix.ZeroMQConnectors
{
    public enum ZeroPatternType
    {
        OneWay,
        RequestResponse
    }
}
