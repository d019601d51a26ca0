/*
 * Declares what a command object must expose so that the receiver can look up its handler, choose
 * a reply pattern and decide whether to run it asynchronously.
 */
namespace Phoenix.ZeroMQConnectors
{
    public interface IZeroMQCommand
    {        
        string Key { get; set; }

        bool IsAsync { get; set; }

        ZeroPatternType Pattern { get; set; }
    }

    public interface IZeroMQCommandReply
    {
    }
}
