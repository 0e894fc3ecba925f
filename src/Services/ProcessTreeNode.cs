namespace SydaFen.Services;

/// <summary>One process in a parent snapshot: Started is its UTC start ticks (0 when unreadable).</summary>
internal sealed record ProcessTreeNode(int Pid, int ParentPid, long Started, string? Path);
