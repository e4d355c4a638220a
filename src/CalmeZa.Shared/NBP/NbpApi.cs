/*
 * Fetches exchange rates from the NBP public API through one static HttpClient shared by all
 * calls. Each method retries its request with a one-second pause after every failure and throws
 * once its attempts run out.
 */
using CalmeZa.Shared.NBP.Models;
using System.Net.Http.Json;

namespace CalmeZa.Shared.NBP
{
    public static class NbpApi
    {
        private static HttpClient client;

        static NbpApi()
        {
            client = new HttpClient();
            client.BaseAddress = new Uri("https://api.nbp.pl/api/");
        }

        /// <summary>
        /// Requests the last two A tables and drops any dated today, so it returns the newest table
        /// from before today. If both are dropped, Last throws and the loop retries. After six
        /// failed attempts it throws.
        /// </summary>
        public static async Task<NbpTable?> GetTableAFromWorkingDayBeforeToday()
        {
            int tries = 6;
            while (tries > 0)
            {
                try
                {
                    var tables = await client.GetFromJsonAsync<List<NbpTable>>("exchangerates/tables/a/last/2?format=json");

                    tables.RemoveAll(x => x.EffectiveDate.Date == DateTime.Now.Date);

                    NbpTable table = tables.OrderBy(x => x.EffectiveDate).Last();
                    foreach (NbpRate rate in table.Rates)
                    {
                        // Copies the table's date into every rate, so a rate still carries its
                        // date when used apart from the table.
                        rate.EffectiveDate = table.EffectiveDate;
                    }
                    return table;
                }
                catch (Exception)
                {
                    tries--;
                    await Task.Delay(1000);
                }
            }

            throw new Exception("Nie mogę pobrać kursu walut z NBP!");
        }

        public static async Task<NbpRate?> GetLastRateBasedOnDay(DateTime day)
        {
            int tries = 4;

            while (tries > 0)
            {
                try
                {
                    // For day D it asks for EUR rates from D minus 10 days through D and returns
                    // the one with the latest date. After four failed attempts it throws.
                    var tables = await client.GetFromJsonAsync<NbpTable>($"exchangerates/rates/a/EUR/{day.AddDays(-10):yyyy-MM-dd}/{day:yyyy-MM-dd}?format=json");

                    return tables.Rates.OrderBy(x => x.EffectiveDate).Last();
                }
                catch (Exception)
                {
                    tries--;
                    await Task.Delay(1000);
                }
            }

            throw new Exception("Nie mogę pobrać kursu walut z NBP!");
        }
    }
}
