namespace DralaNix.Win.Perf;

/// <summary>一次采集点（约每秒一条），全部归一化后送进分档器（任务 #2）：
/// 原始计数器在这里被消化掉，下游（档位 / 治理器 / 日志）只认这个结构。</summary>
/// <param name="T">单调时钟的秒。</param>
/// <param name="Cpu">CPU 占用百分比（进程）。</param>
/// <param name="TargetFps">目标帧率（投屏档位的 CaptureFps；镜像路径为 0）。</param>
/// <param name="RenderFps">实际送出的帧率。投屏路径 = min(本地采集送帧, 远端解码渲染)；
/// 镜像路径 = 停滞状态机观测到的推帧率。取较差的一侧 — 哪边卡了都算掉帧。</param>
/// <param name="E2eMs">端到端时延（任务 #1 实现后填真值；-1 = 未知）。</param>
/// <param name="DeviceLimited">SDK 真实过载信号：视频媒体是否受限。
/// 这是生产日志里证实出现的 SDK 指标，权重最高。</param>
public sealed record PerfSample(
    double T, double Cpu, double TargetFps, double RenderFps, int E2eMs, bool DeviceLimited);
