// Stand-in for the public holidays API of date.nager.at (GET /api/v3/PublicHolidays/{year}/{country}):
// the fixed-date national holidays of a few countries, computed for the year asked.
public static class HolidaysApi
{
    /// <summary>
    /// Each country lists only some of its fixed-date holidays, and none that move to a Monday or
    /// follow Easter. The real date.nager.at also returns those, such as Good Friday.
    /// </summary>
    private static readonly Dictionary<string, (int Month, int Day, string LocalName, string Name)[]> FixedHolidays =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["CO"] = new[]
            {
                (1, 1, "Año Nuevo", "New Year's Day"),
                (5, 1, "Día del Trabajo", "Labour Day"),
                (7, 20, "Día de la Independencia", "Declaration of Independence"),
                (8, 7, "Batalla de Boyacá", "Battle of Boyacá"),
                (12, 8, "Inmaculada Concepción", "Immaculate Conception"),
                (12, 25, "Navidad", "Christmas Day"),
            },
            ["PE"] = new[]
            {
                (1, 1, "Año Nuevo", "New Year's Day"),
                (5, 1, "Día del Trabajo", "Labour Day"),
                (6, 29, "San Pedro y San Pablo", "Saint Peter and Saint Paul"),
                (7, 28, "Día de la Independencia", "Independence Day"),
                (8, 30, "Santa Rosa de Lima", "Santa Rosa de Lima"),
                (12, 25, "Navidad", "Christmas Day"),
            },
            ["CR"] = new[]
            {
                (1, 1, "Año Nuevo", "New Year's Day"),
                (4, 11, "Día de Juan Santamaría", "Juan Santamaría Day"),
                (5, 1, "Día del Trabajo", "Labour Day"),
                (9, 15, "Día de la Independencia", "Independence Day"),
                (12, 25, "Navidad", "Christmas Day"),
            },
        };

    public static void Map(WebApplication app)
    {
        app.MapGet("/api/v3/PublicHolidays/{year:int}/{country}", (int year, string country) =>
        {
            Received.Add("holidays", new { year, country });
            if (year < 1 || year > 9999) return Results.BadRequest();
            if (!FixedHolidays.TryGetValue(country, out var holidays)) return Results.NotFound();
            return Results.Json(holidays.Select(h => new
            {
                date = new DateOnly(year, h.Month, h.Day).ToString("yyyy-MM-dd"),
                localName = h.LocalName,
                name = h.Name,
                countryCode = country.ToUpperInvariant(),
                @fixed = true,
                @global = true,
                counties = (string[])null,
                launchYear = (int?)null,
                types = new[] { "Public" },
            }));
        });
    }
}
