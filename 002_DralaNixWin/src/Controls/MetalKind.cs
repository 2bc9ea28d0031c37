/*
 * Names four metal kinds: Silver, Gold, BlackGold and Private.
 */
namespace DralaNix.Win.Controls;

public enum MetalKind { Silver, Gold, BlackGold, Private }
