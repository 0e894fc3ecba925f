/*
 * Selects which of three kinds of glass surface a caller means.
 */
using SydaFen.Models;

namespace SydaFen.Services.Appearance;

public enum GlassRole
{
    Main,
    Inset,
    Readable
}
