/*
 * Four display states, from hidden in fullscreen through to expanded.
 */
namespace SydaFen.Views;

internal enum DynamicIslandState
{
    FullscreenHidden,
    CompactPill,
    Toast,
    Expanded
}
