namespace PoomsaeIVR.Replay;

/// <summary>A visible window above the player that overlaps it.</summary>
public readonly record struct CoveringWindow(nint Handle, int ProcessId, string ClassName, bool Topmost);
