namespace Dralelor.RevitPlugin.Transport
{
    public enum TransportPreference
    {
        /// <summary>
        /// Auto is the first member and so the default value.
        /// </summary>
        Auto,
        WebSocket,
        Http,
    }
}
