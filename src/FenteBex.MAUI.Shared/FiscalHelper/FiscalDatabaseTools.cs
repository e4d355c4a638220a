/*
 * Stores fiscal printer results and whole receipts in the local database, opening a new context
 * from the factory for each call. All three methods look the receipt up by ReceiptId with
 * SingleOrDefaultAsync, so more than one matching row throws. The two assign methods do nothing
 * when no row matches. Any failure during the lookup or save is rethrown as a plain Exception
 * whose message carries the receipt id and the original exception text.
 */
using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers.Models;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.FiscalHelper
{
    internal class FiscalDatabaseTools
    {
        private readonly IDbContextFactory<ApplicationDbContext> _contextFactory;

        public FiscalDatabaseTools(IDbContextFactory<ApplicationDbContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        internal async Task AssignPrinterReceiptNumber(string receiptId, string receiptNumber)
        {
            using (ApplicationDbContext db = _contextFactory.CreateDbContext())
            {
                try
                {
                    Receipt? receipt = await db.Receipts.SingleOrDefaultAsync(x => x.ReceiptId == receiptId);

                    if (receipt != null)
                    {
                        receipt.FiscalId = receiptNumber;
                        // The fiscalization time is taken from the local clock, not UTC, when the
                        // fiscal number is written.
                        receipt.FiscalizationDate = DateTime.Now;
                        await db.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Nie mogę ustawić numeru paragonu {receiptId} w lokalnej bazie. Numer paragonu fiskalnego: {receiptNumber}\r\n{ex}");
                }
            }
        }

        public async Task AssignPrinterEReceiptBase64(string receiptId, string base64Image)
        {
            using (ApplicationDbContext db = _contextFactory.CreateDbContext())
            {
                try
                {
                    Receipt? receipt = await db.Receipts.SingleOrDefaultAsync(x => x.ReceiptId == receiptId);

                    if (receipt != null)
                    {
                        receipt.PrinterEreceiptResponse = base64Image;
                        await db.SaveChangesAsync();
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception($"Nie mogę zapisać obrazu paragonu {receiptId} w lokalnej bazie.\r\n{ex}");
                }
            }
        }

        /// <summary>
        /// Inserts the receipt when its id is new; otherwise it replaces the stored receipt and its
        /// product rows with the contents of rp.
        /// </summary>
        public async Task StoreReceiptInDatabase(Receipt rp)
        {
            var rid = rp.ReceiptId;
            using (ApplicationDbContext db = _contextFactory.CreateDbContext())
            {
                try
                {
                    Receipt? receipt = await db.Receipts.SingleOrDefaultAsync(x => x.ReceiptId == rid);

                    if (receipt == null)
                    {
                        db.Add(rp);
                        await db.SaveChangesAsync();
                    }
                    else
                    {
                        // The loaded copy is detached because Update(rp) attaches another instance
                        // with the same key, and EF Core refuses to track two instances with one
                        // key.
                        db.Entry(receipt).State = EntityState.Detached;

                        await using var transaction = await db.Database.BeginTransactionAsync();

                        // The stored product rows are deleted first, so the saved receipt ends up
                        // with the products carried by rp rather than those plus the old ones.
                        await db.Database.ExecuteSqlInterpolatedAsync($"DELETE FROM ReceiptProducts WHERE RECEIPTID = {rid}");

                        // The raw DELETE and this save share one transaction, so a failed save
                        // rolls back and the receipt keeps its products.
                        db.Update(rp);
                        await db.SaveChangesAsync();
                        await transaction.CommitAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from the insert path and from the transaction are both wrapped
                    // here with the receipt id.
                    throw new Exception($"Nie mogę zapisać paragonu {rid} do bazy\r\n{ex}");
                }

            }
        }
    }
}
