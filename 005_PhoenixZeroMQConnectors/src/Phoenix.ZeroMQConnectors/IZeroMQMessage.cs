/*
 * Declares the message contract that the subscriber reads: a name and a flag for synchronous
 * delivery. It also declares the empty request and response marker types that the client and
 * server exchange.
 */
namespace Phoenix.ZeroMQConnectors
{
    public interface IZeroMQMessage
    {
        string Name { get; set; }
        bool IsSync { get; set; }
    }

    public interface IZeroMQRequest
    {
    }

    public interface IZeroMQResponse
    {
    }
}
