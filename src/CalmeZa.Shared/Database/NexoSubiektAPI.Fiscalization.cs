/*
 * Records the result of printing a fiscal receipt for a document in the Nexo SQL database, using
 * Dapper. Any status other than 1 only sets the document's fiscalization status to 64, outside a
 * transaction. Status 1 opens a transaction and looks for a DaneFiskalizacji row with the
 * document's id. If the row exists, it is updated and the status goes from 1 to 2; if not, a row
 * is inserted and the status is set to 1. Person data comes from joining
 * Dokumenty.WystawilaOsobaId to Osoby, and failures are logged and rethrown.
 */
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using Dapper;
using CalmeZa.Shared.Database.SubiektModels;
using CalmeZa.Shared.Interfaces;
using Microsoft.Data.SqlClient;

namespace CalmeZa.Shared.Database
{
    /// <summary>
    /// Implementacja IErpStockAPI dla Subiekt nexo.
    /// Używa bezpośredniego połączenia SQL (Dapper) do bazy Nexo.
    /// </summary>
    public partial class NexoSubiektAPI : IErpStockAPI
    {
        private enum AsortymentAdv2ValueKindEnum
        {
            Number = 0,
            Text = 1,
        }

        /// <summary>
        /// Zapisuje wynik fiskalizacji dokumentu w Nexo (Dokumenty/DaneFiskalizacji).
        /// Gdy status jest różny od 1, dokument dostaje status 64 (Bład).
        /// W przeciwnym razie dodaje lub aktualizuje wpis w DaneFiskalizacji i ustawia status
        /// 1 (Jednokrotna) przy pierwszej fiskalizacji albo 2 (Wielokrotna) przy kolejnej.
        /// </summary>
        public async Task ConfirmFiscalizationAsync(int docId, string deviceId, string fiscalDocId, int status)
        {
            // Only exactly 1 counts as success, so values such as 0, 2 or -1 all take the failure
            // branch.
            bool success = status == 1;
            var cs = await _appConfig.GetNexoConnectionStringAsync();
            // A new connection is opened on each call, and await using disposes it on every exit
            // path, including the early returns.
            await using var conn = new SqlConnection(cs);
            await conn.OpenAsync();

            // --- Fiskalizacja nieudana: ustawiamy status 64 (Bład) ---
            if (!success)
            {
                // This update has no transaction, and if docId matches no document it changes
                // nothing without raising an error.
                try
                {
                    await conn.ExecuteAsync("UPDATE [ModelDanychContainer].[Dokumenty] SET [DokumentDS_StatusFiskalizacji] = 64 WHERE [Id] = @docId", new { docId });
                }
                catch (Exception ex)
                {
                    _logger.LogError("Nexo: nie mogę ustawić statusu Bład (64) dla doc {DocId}: {Message}", docId, ex.Message);
                    // The bare throw rethrows the exception with its original stack, so the caller
                    // still sees the failure after it is logged.
                    throw;
                }
                return;
            }

            // --- Fiskalizacja udana: zapis danych fiskalizacji w jednej transakcji ---
            await using var tran = await conn.BeginTransactionAsync();
            try
            {
                // SELECT TOP 1 1 returns either 1 or no row, and the nullable int maps no row to
                // null, so hasRow is true exactly when the row exists.
                bool hasRow = await conn.QueryFirstOrDefaultAsync<int?>(
                    "SELECT TOP 1 1 FROM [ModelDanychContainer].[DaneFiskalizacji] WHERE [Id] = @docId",
                    new { docId },
                    transaction: (Microsoft.Data.SqlClient.SqlTransaction)tran
                ) is not null;

                // Re-fiscalization changes only the "last" fields and leaves the first date and
                // person untouched. The status update that follows changes the status only when it
                // is currently 1, so 2 or 64 stay as they are. Both updates run and commit even if
                // the join to Osoby finds no person and the first one updates nothing.
                if (hasRow)
                {
                    // Wiersz istnieje: ponowna fiskalizacja — aktualizujemy dane ostatniej fiskalizacji.
                    await conn.ExecuteAsync(@"UPDATE DF SET
    DF.[DataOstatniejFiskalizacji] = @fiscalDate,
    DF.[OstatnioZafiskalizowalaOsoba_Id] = O.[Id],
    DF.[OstatnioZafiskalizowanyPrzez] = O.[Imie] + ' ' + O.[Nazwisko],
    DF.[NrSeryjnyUrzadzenia] = @deviceId,
    DF.[NumerNaUrzadzeniuFiskalnym] = @fiscalDocId
FROM [ModelDanychContainer].[DaneFiskalizacji] DF
INNER JOIN [ModelDanychContainer].[Dokumenty] D ON D.[Id] = DF.[Id]
INNER JOIN [ModelDanychContainer].[Osoby] O ON O.[Id] = D.[WystawilaOsobaId]
WHERE DF.[Id] = @docId;", new { docId, fiscalDate = DateTime.Now, deviceId = deviceId ?? "", fiscalDocId = fiscalDocId ?? "" }, tran);

                    // Eskalacja statusu z 1 (Jednokrotna) na 2 (Wielokrotna).
                    await conn.ExecuteAsync(
                        "UPDATE [ModelDanychContainer].[Dokumenty] SET [DokumentDS_StatusFiskalizacji] = 2 WHERE [Id] = @docId AND [DokumentDS_StatusFiskalizacji] = 1",
                        new { docId }, tran);

                    await tran.CommitAsync();
                    _logger.LogInformation("Nexo: doc {DocId} ponownie zafiskalizowany — eskalacja statusu z 1 (Jednokrotna) na 2 (Wielokrotna).", docId);
                    return;
                }

                // INSERT ... SELECT yields one row only when the document exists and its
                // WystawilaOsobaId joins to Osoby; otherwise it inserts zero rows. The first and
                // last fiscalization fields get the same date and person.
                const string insertSql = @"INSERT INTO [ModelDanychContainer].[DaneFiskalizacji]
(
    [Id],
    [ZafiskalizowanyPrzez],
    [DataFiskalizacji],
    [DataOstatniejFiskalizacji],
    [NrSeryjnyUrzadzenia],
    [NumerNaUrzadzeniuFiskalnym],
    [ZafiskalizowalaOsoba_Id],
    [OstatnioZafiskalizowalaOsoba_Id],
    [OstatnioZafiskalizowanyPrzez],
    [ZafiskalizowanyJako],
    [NrSeryjnyUrzadzeniaUzytkownika],
    [NumerNaUrzadzeniuFiskalnymUzytkownika]
)
SELECT
    @docId,
    O.[Imie] + ' ' + O.[Nazwisko],
    @fiscalDate,
    @fiscalDate,
    @deviceId,
    @fiscalDocId,
    O.[Id],
    O.[Id],
    O.[Imie] + ' ' + O.[Nazwisko],
    1, -- ZafiskalizowanyJako = Jednokrotna
    '',
    ''
FROM [ModelDanychContainer].[Dokumenty] AS D
INNER JOIN [ModelDanychContainer].[Osoby] AS O ON O.[Id] = D.[WystawilaOsobaId]
WHERE D.[Id] = @docId;";

                // A null deviceId or fiscalDocId is stored as an empty string, and the local time
                // from DateTime.Now is used for both dates.
                int inserted = await conn.ExecuteAsync(insertSql, new { docId, fiscalDate = DateTime.Now, deviceId = deviceId ?? "", fiscalDocId = fiscalDocId ?? "" }, tran);
                if (inserted > 0)
                {
                    await conn.ExecuteAsync("UPDATE [ModelDanychContainer].[Dokumenty] SET [DokumentDS_StatusFiskalizacji] = 1 WHERE [Id] = @docId", new { docId }, tran);
                    await tran.CommitAsync();
                }
                else
                {
                    // When zero rows are inserted, status 64 is committed without throwing, so the
                    // caller gets a normal return.
                    await conn.ExecuteAsync("UPDATE [ModelDanychContainer].[Dokumenty] SET [DokumentDS_StatusFiskalizacji] = 64 WHERE [Id] = @docId", new { docId }, tran);
                    await tran.CommitAsync();
                    _logger.LogError("Nexo: doc {DocId} — INSERT DaneFiskalizacji nie wstawił wiersza (prawdopodobnie Dokumenty.WystawilaOsobaId IS NULL). Status ustawiony na 64 (Bład) — paragon jest już na drukarce, ale brak danych do zapisu w DaneFiskalizacji.", docId);
                }
            }
            catch (Exception ex)
            {
                // Rollback errors are swallowed so the original exception is the one that is
                // rethrown.
                try { await tran.RollbackAsync(); } catch { }
                _logger.LogError("Nexo: błąd zapisu fiskalizacji doc {DocId}: {Message}", docId, ex.Message);
                throw;
            }
        }
    }
}
