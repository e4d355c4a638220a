using FenteBex.Printers.Models;
using FenteBex.Printers.Posnet;

namespace FenteBex.Printers.Tests;

/// <summary>Odpowiedzi drukarki zastępczej czytane przez bibliotekę jej własnymi tabelami błędów.</summary>
public class StandInAnswersTests
{
    [Fact]
    public async Task Posnet_empty_receipt_is_refused_with_the_library_message()
    {
        var (server, d) = PrinterJobsTests.Start(PrinterProtocol.POSNET);
        using var _ = server;

        var result = await d.PrinterConnector!.PrintReceipt(PrinterJobsTests.Receipt(PrinterProtocol.POSNET, "5005"));

        Assert.Equal(PrintOutcome.Failed, result.Outcome);
        Assert.EndsWith(PosnetErrors.ErrorCodeToMessage["1992"], result.Message);
        Assert.Equal(0, server.State.ReceiptCount);
    }
}
