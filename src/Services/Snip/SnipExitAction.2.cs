/*
 * Four ways a snip can end. Cancel is the zero default.
 */
namespace SydaFen.Services.Snip
{
    public enum SnipExitAction
    {
        Cancel,
        Copy,
        Save,
        Pin
    }
}
