namespace Dralelor.RevitPlugin.Transport;

/// <summary>An inbound frame larger than the transport accepts, refused as data.</summary>
public sealed class FrameTooLargeException : Exception
{
    /// <summary>
    /// 2097152 bytes is 2 × 1024 × 1024. bytesSeen is a lower bound, since reading may stop once
    /// the limit is passed.
    /// </summary>
    public FrameTooLargeException(long bytesSeen, string prefix, bool channelUnusable = false)
        : base($"Inbound frame exceeds 2097152 bytes (saw at least {bytesSeen}); refused as data.")
    {
        BytesSeen = bytesSeen;
        Prefix = prefix;
        ChannelUnusable = channelUnusable;
    }

    /// <summary>How many bytes had been seen when the frame was refused.</summary>
    public long BytesSeen { get; }

    /// <summary>The start of the refused frame.</summary>
    public string Prefix { get; }

    /// <summary>Whether the channel can no longer be used after the refusal.</summary>
    public bool ChannelUnusable { get; }
}
