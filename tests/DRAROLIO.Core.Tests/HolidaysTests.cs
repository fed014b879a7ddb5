/*
 * Asks HolidayManager.GetHoliDaysByCountry for Colombia in 2025 and checks one known holiday and
 * that every returned date falls in that year. It then expects some exception for a country code
 * the service doesn't know.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DRAROLIO.Core.Globalization.Holidays;
using Xunit;

namespace DRAROLIO.Core.Tests
{
    public class HolidaysTests
    {
        public HolidaysTests()
        {
            TestSettings.Apply();
        }

        [Fact]
        public async Task GetHoliDaysByCountry_ReturnsTheYearsHolidays()
        {
            var holidays = await HolidayManager.GetHoliDaysByCountry(2025, "CO");

            Assert.Contains(holidays, h => h.date == "2025-07-20" && h.countryCode == "CO" && h.localName == "Día de la Independencia");
            // Dates are yyyy-MM-dd strings, so a "2025-" prefix is enough to place each holiday in
            // the year.
            Assert.All(holidays, h => Assert.StartsWith("2025-", h.date));
        }

        [Fact]
        public async Task GetHoliDaysByCountry_UnknownCountryThrows()
        {
            await Assert.ThrowsAnyAsync<Exception>(() => HolidayManager.GetHoliDaysByCountry(2025, "XX"));
        }
    }
}
