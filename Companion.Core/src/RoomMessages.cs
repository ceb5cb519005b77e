/*
 * Immutable records holding a player roster, and a room code, slot, mode and optional data.
 */
namespace ZeldaCompanion;

public sealed record Roster(string Type, RoomPlayer[] Players);

public sealed record Welcome(
    string Code,
    int Slot,
    string Mode = "coop-alpha",
    RoomPlayer[]? Players = null,
    byte[]? State = null,
    byte[]? World = null);
