namespace FreeSwitchSocket
{
    /// <summary>
    /// One command for the event socket. The text is written as given, so it carries its own
    /// ending blank line (or content-length and body). The reply completes it through the callback.
    /// </summary>
    public class FreeSwitchCommand
    {
        private CommandResponseHandler _callback;
        private object _userData;

        public FreeSwitchCommand(string command, CommandResponseHandler callback, object userData)
        {
            Command = command;
            _callback = callback;
            _userData = userData;
        }

        public string Command { get; private set; }

        /// <summary>
        /// True only when the switch answered +OK (command/reply) or a result (api/response).
        /// </summary>
        public bool Success { get; private set; }

        /// <summary>
        /// Reply-Text of a command/reply, the body of an api/response, or why it failed.
        /// </summary>
        public string Response { get; private set; }

        internal void Complete(bool success, string response)
        {
            Success = success;
            Response = response;
            if (_callback != null)
            {
                _callback(this, _userData);
            }
        }
    }
}
