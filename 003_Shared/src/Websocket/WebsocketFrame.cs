namespace Shared.Websocket;

/// <summary>
/// One frame: header flags, opcode, lengths and masking key as parsed or to be serialized, and the
/// payload.
/// </summary>
public class WebsocketFrame
{
    public bool IsFin { get; set; }
    public bool IsRsv1 { get; set; }
    public bool IsRsv2 { get; set; }
    public bool IsRsv3 { get; set; }
    public WebsocketOpcode Opcode { get; set; }
    public bool IsMasked { get; set; }

    /// <summary>
    /// 0, 2 or 8 bytes of extended payload length after the 2-byte header.
    /// </summary>
    public int PayloadLengthHeaderExtraOctetCount { get; set; }

    /// <summary>
    /// Header bytes after the first two: the extended length plus 4 for a masking key.
    /// </summary>
    public int ExtraHeaderOctetSize { get; set; }

    public ulong PayloadLength { get; set; }

    /// <summary>
    /// Position of the first payload byte from the start of the frame.
    /// </summary>
    public int PayloadOffset { get; set; }

    public byte[]? MaskingKey { get; set; }
    public WebsocketPayload? Payload { get; set; }
}
