/*
 * Immutable device entry built from the native list; record equality compares all three fields.
 */
namespace Alnovia.SDK;

public sealed record MicrophoneDevice(string Id, string Name, bool IsDefault);
