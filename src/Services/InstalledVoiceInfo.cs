/*
 * Immutable record carrying an installed voice's identifier, name and language attribute.
 */
namespace ErgoWatchPro.Services;

public sealed record InstalledVoiceInfo(string Id, string Name, string LanguageAttribute);
