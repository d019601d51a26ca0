namespace Phoenix.RedisConnectors {
    using System;

    public class RedisError {
        /// <summary>
        /// Initializes a new instance of the <see cref="RedisError" /> class.
        /// </summary>
        public RedisError() { }
        /// <summary>
        /// Initializes a new instance of the <see cref="RedisError" /> class.
        /// </summary>
        /// <param name="ex">The ex.</param>
        public RedisError(Exception ex) {
            // A null ex leaves Message null; ToString keeps the exception type and stack trace,
            // not just its message.
            if(ex != null) { this.Message = ex.ToString(); }
        }
        public string Message { get; set; }
    }
}
