namespace SydaFen.Services;

/// <summary>What a click on a running dock item does, and to which window.</summary>
public readonly record struct WindowToggleResult(WindowToggleActionKind Kind, nint Hwnd);
