/*
 * Exposes the native logger through static calls: Configure sets option flags and language, and
 * TryRead polls one record at a time and copies its fixed-size text fields into a LogRecord.
 */
using Alnovia.SDK.Interop;

namespace Alnovia.SDK;

public sealed record LogRecord(
    int Level,
    string Category,
    string Message,
    long TimestampMicroseconds,
    ulong Sequence);

public static class AlnoviaLogger
{
    public static void Configure(LogOptions options, LogLanguage language = LogLanguage.English)
    {
        NativeLibraryLoader.Initialize();
        // Both enums are passed as their numeric values.
        NativeError.Check(NativeMethods.alnovia_logger_configure((
                uint)options, (int)language));
    }

    public static unsafe LogRecord? TryRead()
    {
        NativeLibraryLoader.Initialize();

        var value = new alnovia_log_record
        {
            struct_size =
                (uint)sizeof(alnovia_log_record)
        };

        var status =
            NativeMethods.alnovia_logger_poll(
                &value);

        NativeError.Check(status);

        // Status 1 gets past Check and means no record was returned, so callers can loop until
        // they get null.
        if (status == 1)
            return null;

        return new LogRecord(
            value.level,
            NativeError.Text(
                &value.category.FixedElementField),
            NativeError.Text(
                &value.message.FixedElementField),
            value.timestamp_us,
            value.sequence);
    }
}
