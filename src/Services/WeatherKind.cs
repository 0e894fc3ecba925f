/*
 * Weather condition categories ending in Unknown, plus a separate enum for the four seasons.
 */
namespace SydaFen.Services;

public enum WeatherKind
{
    Clear,
    PartlyCloudy,
    Overcast,
    Fog,
    Drizzle,
    Rain,
    Snow,
    Thunder,
    Unknown
}

public enum WeatherSeason
{
    Spring,
    Summer,
    Autumn,
    Winter
}
