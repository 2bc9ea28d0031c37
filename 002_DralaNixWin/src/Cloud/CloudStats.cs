namespace DralaNix.Win.Cloud;

/// <summary>云端会话的实时指标。Up* 是本机采集后发往云端的上行那一路。</summary>
public sealed record CloudStats(int Width, int Height, int Fps, int LatencyMs, int BitrateKbps,
                                int UpWidth = 0, int UpHeight = 0, int UpFps = 0, int UpKbps = 0);
