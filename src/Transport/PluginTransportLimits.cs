namespace Dralelor.RevitPlugin.Transport
{
    /// <summary>
    /// Worked numbers: 2 * 1024 * 1024 = 2,097,152 bytes inbound; the captured prefix is 8,192
    /// bytes.
    /// </summary>
    public static class PluginTransportLimits
    {
        /// <summary>
        /// Bounded inbound-frame cap: 2 MiB.
        /// </summary>
        public const int MaxInboundFrameBytes = 2 * 1024 * 1024;

        /// <summary>
        /// Prefix captured into the oversize frame rejection.
        /// </summary>
        public const int OversizeFramePrefixBytes = 8192;
    }
}
