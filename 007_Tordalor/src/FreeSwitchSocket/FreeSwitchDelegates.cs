/*
 * Delegate signatures for command responses, received text and text writing, plus an internal enum
 * of register event kinds.
 */
namespace FreeSwitchSocket
{
    public delegate void CommandResponseHandler(FreeSwitchCommand cmd, object userData);

    public delegate void DataReceivedHandler(string data);

    public delegate void DataWriter(string text);

    internal enum FreeSwitchRegisterEventTypes
    {
        Unknown = 0,
        FreeSwitchRegister = 1,
        FreeSwitchUnregister = 2,
        FreeSwitchExpire = 3
    }
}
