namespace Dralelor.RevitPlugin.WebSocket
{
    // Why the connection last disconnected.
    internal enum DisconnectCause
    {
        /// <summary>
        /// None is value 0, so an unset DisconnectCause reads as None.
        /// </summary>
        None,
        SignInRequired,
        UpdateRequired,
        Refused,
        NetworkGaveUp,
        ServerError,
    }
}
