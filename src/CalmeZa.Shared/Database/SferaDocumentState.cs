/*
 * Holds a document's id, type, subtype, status, operator, order and document numbers and parent id
 * as settable properties, with strings defaulting to empty.
 */
namespace CalmeZa.Shared.Database;

/// <summary>
/// Stan dokumentu w Sferze.
/// </summary>
public class SferaDocumentState
{
    public int Id { get; set; }
    public int Type { get; set; }
    public int Subtype { get; set; }
    public int Status { get; set; }
    public int OperatorId { get; set; }
    public string OrderNumber { get; set; } = "";
    public string Number { get; set; } = "";
    public int ParentDocId { get; set; }
}
