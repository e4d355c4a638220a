/*
 * Describes the outcome of creating a document: a success flag, error or warning text, the
 * document number and id, and lists of missing SKUs and stock. Static factories build the usual
 * success and failure shapes.
 */
using System.Collections.Generic;

namespace CalmeZa.Shared
{
    public class SferaDokResponse
    {
        public bool Status { get; set; }
        public string ErrorText { get; set; }
        public string WarningText { get; set; }
        public string DocumentNumber { get; set; }
        public int DocId { get; set; }
        public string DocumentBase64 { get; set; }

        public int? AssembledRwDocId { get; set; }
        public string AssembledRwDocumentNumber { get; set; }

        /// <summary>
        /// Raw HRESULT (unsigned) ostatniego błędu podczas tworzenia dokumentu. NULL gdy brak.
        /// </summary>
        public uint? LastErrorHResult { get; set; }

        /// <summary>
        /// SKU-y produktów z zamówienia które nie zostały znalezione.
        /// </summary>
        public List<string> MissingSkus { get; set; } = new List<string>();

        /// <summary>
        /// This list starts empty, like MissingSkus, so a new response can be appended to without a
        /// null check.
        /// </summary>
        public List<string> MissingStock { get; set; } = new List<string>();

        /// <summary>
        /// Sets the error text and an optional document number. DocId stays 0 and DocumentBase64
        /// stays null.
        /// </summary>
        public static SferaDokResponse Fail(string error, string docNum = null) {
            return new SferaDokResponse {
                Status = false,
                ErrorText = error,
                DocumentNumber = docNum,
                MissingStock = new List<string>()
            };
        }

        /// <summary>
        /// Both Ok overloads set DocumentBase64 to an empty string rather than null. This one
        /// leaves DocumentNumber null and DocId 0.
        /// </summary>
        public static SferaDokResponse Ok() {
            return new SferaDokResponse {
                Status = true,
                DocumentBase64 = ""
            };
        }

        public static SferaDokResponse Ok(string docNum, int id) {
            return new SferaDokResponse {
                Status = true,
                DocumentNumber = docNum,
                DocId = id,
                DocumentBase64 = ""
            };
        }

        /// <summary>
        /// Buduje typowany Fail dla nieznalezionego SKU.
        /// </summary>
        public static SferaDokResponse MissingSku(string sku, string error) {
            // Records exactly one SKU and leaves MissingStock as its default empty list.
            return new SferaDokResponse {
                Status = false,
                ErrorText = error,
                MissingSkus = new List<string> { sku }
            };
        }
    }
}
