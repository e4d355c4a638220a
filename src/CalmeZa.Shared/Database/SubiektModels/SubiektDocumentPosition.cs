using System;
using CalmeZa.Shared.Database.SubiektModels;
using Dapper;
using Microsoft.Data.SqlClient;


namespace CalmeZa.Shared.Database.SubiektModels;

/// <summary>
/// One line of a Subiekt document; ProductId 0 means no existing product id is supplied.
/// </summary>
public class SubiektDocumentPosition
{
    /// <summary>Optional existing Subiekt tw_Id (skips Towar lookup).</summary>
    public int ProductId { get; set; }
    public long DocId { get; set; }
    public long LineId { get; set; }
    public string? Sku { get; set; }
    public string? SupplierSku { get; set; }
    public string? PositionDescription { get; set; }
    public string? Ean { get; set; }
    public string Name { get; set; }
    public string? QtyType { get; set; }
    public SubiektProductTypeEnum ProductType { get; set; }
    public decimal Qty { get; set; }
    public decimal AcceptedQty { get; set; }
    public bool QtyChecked { get; set; }
    public decimal NetPricePerOne { get; set; }
    public decimal GrossPricePerOne { get; set; }
    public decimal VAT { get; set; }
    public string? ThumbnailUrl { get; set; }
    
    public string? ImageUrl { get; set; }

    public string? Location { get; set; }
    public decimal CurrentStock { get; set; }


    public string? LotNumber { get; set; }
    public DateTime? ExpiryDate { get; set; }

    /// <summary>
    /// Optional Subiekt ssc_Identyfikator — when non-null, line is zb+wz (not typ=7 CDI).
    /// </summary>
    public int? FeatureId { get; set; }
    /// <summary>
    /// Optional kh_Id of the supplier. When non-null, the picking flow upserts a row in
    /// <c>sl_TowarDostawca</c> if none exists for (ProductId, SupplierId).
    /// </summary>
    public int? SupplierId { get; set; }
    
}
