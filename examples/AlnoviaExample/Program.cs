// Example for Alnovia.SDK: opens a client, a realtime session and a camera stream, uploads a reference
// image, starts generation, prints a few generated frame sizes and the session states it saw, closes.
using System.Collections.Concurrent;
using Alnovia.SDK;

// The key falls back to a fixed placeholder when ALNOVIA_API_KEY is unset. Using declarations are
// disposed in reverse order, so realtime and storage close before client.
using var client = new AlnoviaClient(new AlnoviaConfiguration
{
    ApiKey = Environment.GetEnvironmentVariable("ALNOVIA_API_KEY") ?? "example-key",
});
Console.WriteLine($"engine {AlnoviaRuntime.Version}, capabilities: {client.GetCapabilities()}");

await using var storage = client.CreateStorageManager();
var reference = await storage.UploadImageWithSafetyCheckAsync(Bitmap(8, 8), "reference.bmp");
Console.WriteLine($"reference image: {reference.Url}");

await using var realtime = client.CreateRealtimeManager();
// Concurrent queues, because the listeners add to them while the main flow reads them.
var states = new ConcurrentQueue<RealtimeConnectionState>();
var sizes = new ConcurrentQueue<string>();
await realtime.SetStateListenerAsync(state => states.Enqueue(state.ConnectionState));
await realtime.SetRemoteMediaFrameListenerAsync(frame =>
{
    // Each delivered frame is disposed once it has been looked at, whatever its type; only video
    // frames add a size.
    using (frame)
        if (frame is RealtimeVideoFrame video) sizes.Enqueue($"{video.Width}x{video.Height}");
});

var camera = await realtime.CreateLocalCameraStreamAsync(new VideoFormat(640, 360, 30));
Console.WriteLine($"camera: {camera.VideoTrack.Device?.Name}, {camera.VideoTrack.VideoFormat}");
var remote = await realtime.StartGenerationAsync(camera, new GenerationContext("soft studio light", reference.Url));
await Until(() => sizes.Count >= 5);
Console.WriteLine($"generated frames: {string.Join(", ", sizes.Take(5))}");
// latest may be null, which the ?. reads and the using statement both allow, so the line then
// prints blank fields.
using (var latest = remote.VideoTrack.TryAcquireFrame())
    Console.WriteLine($"latest result frame: {latest?.Width}x{latest?.Height} {latest?.PixelFormat}");

await realtime.CloseAsync();
// At least two states are needed, so one recorded state, even Idle, does not end the wait.
await Until(() => states.Count > 1 && states.Last() == RealtimeConnectionState.Idle);
Console.WriteLine($"states: {string.Join(" -> ", states)}");

static async Task Until(Func<bool> condition)
{
    // Time spent in condition is not counted; the throw comes at waited 10 020, after 501 delays
    // of 20 ms.
    for (int waited = 0; !condition(); waited += 20)
    {
        if (waited > 10_000) throw new TimeoutException();
        await Task.Delay(20);
    }
}

// A small 32-bit BMP filled with one colour.
static byte[] Bitmap(int width, int height)
{
    using var stream = new MemoryStream();
    using var writer = new BinaryWriter(stream);
    // A 14-byte file header (size, reserved, pixel offset 54) and a 40-byte info header follow, so
    // an 8x8 image is 54 + 256 = 310 bytes.
    writer.Write("BM"u8);
    foreach (int value in new[] { 54 + width * height * 4, 0, 54, 40, width, height })
        writer.Write(value);
    writer.Write((short)1);
    writer.Write((short)32);
    foreach (int value in new[] { 0, width * height * 4, 2835, 2835, 0, 0 })
        writer.Write(value);
    for (int pixel = 0; pixel < width * height; pixel++)
        writer.Write(0xFF3366CCu);
    writer.Flush();
    return stream.ToArray();
}
