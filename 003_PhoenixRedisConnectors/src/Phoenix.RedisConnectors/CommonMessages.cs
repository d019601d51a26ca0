namespace Phoenix.RedisConnectors {
    using System;
    using MessageShark;

    /// <summary>
    /// Reply type shared by commands; Register must run before MessageShark can handle it as an
    /// IRedisCommandReply.
    /// </summary>
    public class RedisCommandReply : IRedisCommandReply {
        /// <summary>
        /// Holds a failure as a RedisError, which carries only a message string.
        /// </summary>
        public RedisError Exception { get; set; }

        public static void Register() {
            // The check lets Register run more than once; only the first call adds
            // RedisCommandReply for IRedisCommandReply, under 255.
            if(MessageSharkSerializer.IsTypeRegisterFor<IRedisCommandReply>(typeof(RedisCommandReply)) == false)
                MessageSharkSerializer.RegisterTypeFor<IRedisCommandReply>(typeof(RedisCommandReply), 255);
        }
    }

    /// <summary>
    /// Raised from a RedisError by passing on only its Message text.
    /// </summary>
    [Serializable]
    public class RedisFaultException : Exception {
        /// <summary>
        /// Initializes a new instance of the <see cref="RedisFaultException" /> class.
        /// </summary>
        public RedisFaultException() {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RedisFaultException" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        public RedisFaultException(string message)
            : base(message) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RedisFaultException" /> class.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="innerException">The inner exception.</param>
        public RedisFaultException(string message, Exception innerException)
            : base(message, innerException) {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RedisFaultException"/> class.
        /// </summary>
        /// <param name="error">The error.</param>
        public RedisFaultException(RedisError error)
            : this(error.Message) {
        }
    }

    // Redis Messages
    public interface IRedisCommand {
        string Key { get; set; }
        bool IsAsync { get; set; }
        string CommandID { get; set; }
        RedisPatternType Pattern { get; set; }
    }
    public interface IRedisCommandReply { }
    public enum RedisPatternType { OneWay, RequestResponse }
}
