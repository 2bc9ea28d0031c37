namespace Alnovia.SDK
{
    /// <summary>
    /// 上行视频统计数据。
    /// </summary>
    public sealed record UplinkVideoStatistics(
        int? Width,
        int? Height,
        int? CaptureFrameRate,
        int? EncodeFrameRate,
        int? SendFrameRate,
        int? BitrateKbps,
        int? PacketLossPercent);
}
