/*
 * Renders a panel for two printer tasks: looking up the text the printer gives for an error code,
 * and, unless the licence is paper-only, reading one e-receipt (JWS) back from printer memory by
 * its number in the day and its fiscal-day number. Each button starts ReadErrorAsync or
 * ReadJwsAsync. Both share the busy, failed and message fields, open a fresh connector through
 * Connector(), store their results in fields and end in NotifyAsync, which passes the message to
 * OnSuccess or OnError. BuildRenderTree draws the same controls as settings rows or as a form,
 * depending on Rows, and offers the read JWS and its PDF as data-URI download links. DisposeAsync
 * cancels the token that every printer call receives and stops any later notifications from reads
 * still running.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Pdf;
using FenteBex.Printers;
using FenteBex.Printers.Printers;
using CalmeZa.Shared.Eparagon;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Components
{
    /// <summary>
    /// Sterowanie drukarką ELZAB: opis kodu błędu oraz ręczne pobranie
    /// e-paragonu wskazanego przez paragon i dobę fiskalną.
    /// </summary>
    public class ElzabPrinterTools : ComponentBase, IAsyncDisposable
    {
        /// <summary>
        /// Read during each render; when IsPaperOnly is true, neither layout shows the e-receipt
        /// inputs, button or results.
        /// </summary>
        [Inject] private FiscalLicenseMode LicenseMode { get; set; }
        /// <summary>
        /// Used only in ReadJwsAsync, to supply the logo and white-label values passed into the PDF
        /// renderer.
        /// </summary>
        [Inject] private PersonalizationService Personalization { get; set; }
        /// <summary>
        /// One logger serves three uses: it is given to each ElzabConnector, it is passed to the
        /// PDF visualisation builder, and it records the warning when the PDF cannot be built.
        /// </summary>
        [Inject] private ILogger<PrinterConnector> PrinterLogger { get; set; }

        /// <summary>Połączenie z drukarką ELZAB skonfigurowaną w panelu.</summary>
        [Parameter, EditorRequired] public PrinterConnectionDetails Details { get; set; }

        /// <summary>Komunikat po udanym ręcznym odczycie.</summary>
        [Parameter] public EventCallback<string> OnSuccess { get; set; }

        /// <summary>Komunikat po nieudanym odczycie.</summary>
        [Parameter] public EventCallback<string> OnError { get; set; }

        /// <summary>Elementy sterujące wyświetla jako wiersze ustawień zamiast formularza.</summary>
        [Parameter] public bool Rows { get; set; }

        /// <summary>
        /// Bound to the error-code input, so this starting value appears in the field on first
        /// render. An emptied input binds back as null, which ReadErrorAsync rejects.
        /// </summary>
        private int? errorCode = 4052;
        /// <summary>
        /// Bound to the receipt-number input. Null until the user types a value, and checked to be
        /// at least 1 only when a read starts.
        /// </summary>
        private int? receiptNo;
        private int? fiscalDay;
        /// <summary>
        /// The code used by the last successful lookup. It is shown next to errorText instead of
        /// errorCode, so editing the input afterwards does not relabel the old answer.
        /// </summary>
        private int readErrorCode;
        /// <summary>
        /// Receipt and day of the last successful JWS read. They are used for the result text and
        /// for FileName, so they stay in step with jwsBase64 even after the inputs are edited.
        /// </summary>
        private int readReceiptNo;
        private int readFiscalDay;
        /// <summary>
        /// Document number decoded from the JWS. It is validated to be positive before the result
        /// is shown, and it is a different number from the receipt's number in the day.
        /// </summary>
        private int documentNumber;
        /// <summary>
        /// Filled through the out parameter of EReceiptInfo.TryGetFiscalTotalFromJws during
        /// ReadJwsAsync.
        /// </summary>
        private decimal total;
        /// <summary>
        /// Set while a read runs. Both read methods return at once while it is true, so the two
        /// operations never overlap on the shared message and failed state. Each input and button
        /// is also rendered disabled while it is true.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Chooses both the toast style and which callback NotifyAsync invokes. It is set again by
        /// each read, on every success or failure path.
        /// </summary>
        private bool failed;
        /// <summary>
        /// Set only by DisposeAsync. The read methods check it before starting, in their
        /// cancellation filter, and before notifying the parent.
        /// </summary>
        private bool disposed;
        private string errorText;
        /// <summary>
        /// Base64 of the JWS text's UTF-8 bytes. A non-null value is what makes the result row and
        /// the technical-file link appear.
        /// </summary>
        private string jwsBase64;
        /// <summary>
        /// Base64 PDF. It can be null while jwsBase64 is set, when the PDF could not be built, and
        /// then only the JWS link is offered.
        /// </summary>
        private string pdfBase64;
        /// <summary>
        /// Pending status text. NotifyAsync hands it to a parent callback and clears it. If no
        /// callback is attached, it stays set and BuildRenderTree shows it as a toast.
        /// </summary>
        private string message;
        /// <summary>
        /// Its token goes to every printer call. Cancelling it in DisposeAsync ends outstanding
        /// reads when the component is removed.
        /// </summary>
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();

        /// <summary>
        /// Builds a new connector on every read instead of caching one, so each read uses whatever
        /// Details holds at that moment.
        /// </summary>
        private GatedPrinterConnector Connector()
        {
            // A non-ELZAB Details value is not rejected at render time. It only fails here, and
            // the caller's catch turns the Polish message into the user-visible error.
            if (Details.PrinterProtocol != PrinterProtocol.ELZAB)
                throw new InvalidOperationException("Wybierz drukarkę ELZAB.");

            // The ElzabConnector is wrapped in a GatedPrinterConnector built from the same
            // Details, and the read methods call only the wrapper.
            return new GatedPrinterConnector(Details, new ElzabConnector(Details, PrinterLogger));
        }

        /// <summary>
        /// Looks up the printer's description of errorCode and fills errorText on success or
        /// message on failure, then reports through NotifyAsync.
        /// </summary>
        private async Task ReadErrorAsync()
        {
            // Guards against a second click while any read runs, and against a late event after
            // disposal.
            if (busy || disposed) return;
            busy = true;
            message = null;
            // The old description is cleared first, so a failed lookup leaves no stale text under
            // the new attempt.
            errorText = null;
            try
            {
                // The type pattern covers both null and negative input; 0 is accepted. For
                // example, an empty field gives null and raises the Polish prompt as an ordinary
                // failure message.
                if (errorCode is not int code || code < 0)
                    throw new InvalidOperationException("Podaj nieujemny kod błędu.");

                // If the component is disposed during this await, the cancelled token surfaces as
                // OperationCanceledException. The filtered catch then ends the call quietly
                // instead of reporting it.
                errorText = await Connector().ReadElzabErrorText(code, lifetime.Token);
                readErrorCode = code;
                failed = false;
                message = "Odczytano opis błędu z drukarki.";
            }
            catch (OperationCanceledException) when (disposed) { return; }
            catch (Exception ex)
            {
                // Any other exception, including the protocol check in Connector, becomes a
                // failure message built from the exception's own text.
                failed = true;
                message = "Nie odczytano opisu: " + ex.Message;
            }
            finally
            {
                // Runs on every path, including the silent return after disposal, so the buttons
                // never stay disabled. Notifying after disposal is skipped because the parent may
                // be gone.
                busy = false;
                if (!disposed) await NotifyAsync();
            }
        }

        /// <summary>
        /// Pobiera z pamięci drukarki e-paragon wskazany numerem w dobie i numerem doby
        /// oraz przygotowuje plik techniczny i PDF do zapisania.
        /// </summary>
        private async Task ReadJwsAsync()
        {
            // Clearing both payloads up front hides the previous receipt's links during the new
            // read and keeps them hidden if the read fails.
            if (busy || disposed) return;
            busy = true;
            message = null;
            jwsBase64 = null;
            pdfBase64 = null;
            try
            {
                // Rejects null, zero and negative values for either number before the printer is
                // contacted. For example, receipt 3 with day 0 fails here, and nothing is sent.
                if (receiptNo is not int receipt || receipt < 1 ||
                    fiscalDay is not int day || day < 1)
                    throw new InvalidOperationException("Podaj dodatni numer paragonu w dobie i numer doby fiskalnej.");

                // The printer returns the JWS as a string. It is decoded twice below, once for the
                // document number and once for the total.
                string jws = await Connector().ReadElzabJws(receipt, day, lifetime.Token);

                // Any missing level of the decoded structure yields 0 through the null-conditional
                // chain and the ?? fallback, which the next check treats as unreadable.
                documentNumber = FiscalJwsDecoder.DecodeJws(jws)?.Dokument?.Paragon?.NrDok ?? 0;
                // Both parts must succeed, and the total is parsed only when the document number
                // is positive. Otherwise nothing is stored and the Polish "unreadable e-receipt"
                // failure is reported.
                if (documentNumber <= 0 || !EReceiptInfo.TryGetFiscalTotalFromJws(jws, out total))
                    throw new InvalidOperationException("Drukarka zwróciła nieczytelny e-paragon.");

                // The snapshot is taken only after validation, so FileName and the result text
                // refer to the receipt that was actually read.
                readReceiptNo = receipt;
                readFiscalDay = day;
                // Converting to UTF-8 and then Base64 lets the data-URI link download the exact
                // JWS text without escaping problems.
                jwsBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(jws));
                failed = false;
                message = "Pobrano e-paragon. Możesz zapisać go na komputerze.";

                // The PDF is built in its own try block, so a rendering failure does not throw
                // away a JWS that was already validated and stored.
                try
                {
                    var (logo, whiteLabel) = Personalization.ResolveForPdf();
                    // Passes a delegate that renders the JWS as a base64 PDF for a given note,
                    // together with the value PickOriginal selects from the JWS and the logger.
                    // Its result becomes the PDF download.
                    pdfBase64 = EReceiptTechnicalPdf.BuildVisualisation(
                        note => ReceiptPdf.ConvertJWSPayloadToBase64PDF(
                            jws, string.Empty, string.Empty, logo, whiteLabel, note),
                        EReceiptTechnicalPdf.PickOriginal(null, jws),
                        PrinterLogger);
                }
                catch (Exception ex)
                {
                    // failed is set while jwsBase64 stays set. The user still gets the
                    // technical-file link, but the message goes to OnError.
                    failed = true;
                    message = "Pobrano JWS, ale nie udało się przygotować PDF. Możesz zapisać oryginalny JWS.";
                    // Logs the exception with the receipt and day numbers so the failed PDF can be
                    // matched to the read that produced it.
                    PrinterLogger.LogWarning(ex,
                        "Nie utworzono PDF ręcznie pobranego JWS ELZAB (paragon {J}, doba {Day}).",
                        receipt, day);
                }
            }
            catch (OperationCanceledException) when (disposed) { return; }
            catch (Exception ex)
            {
                failed = true;
                // RetryFailureReason turns the exception into the text after the prefix, instead
                // of ex.Message as in ReadErrorAsync.
                message = "Nie pobrano e-paragonu: " + ElzabJwsRetryService.RetryFailureReason(ex);
            }
            finally
            {
                // Same cleanup as in ReadErrorAsync: busy is released on every path, and the
                // parent hears nothing after disposal.
                busy = false;
                if (!disposed) await NotifyAsync();
            }
        }

        /// <summary>
        /// Sends the pending message to the parent, choosing the callback by failed. For example,
        /// failed true with an OnError handler sends the text to OnError and clears message, so no
        /// local toast is drawn.
        /// </summary>
        private async Task NotifyAsync()
        {
            var callback = failed ? OnError : OnSuccess;
            // With no handler for the chosen callback, message is left alone and the toast in
            // BuildRenderTree shows it instead.
            if (message != null && callback.HasDelegate)
            {
                string text = message;
                // Cleared before the await, so the render that follows the callback does not also
                // draw the same text as a toast.
                message = null;
                await callback.InvokeAsync(text);
            }
        }

        /// <summary>
        /// Completes synchronously: it marks the component disposed, then cancels and disposes the
        /// token source.
        /// </summary>
        public ValueTask DisposeAsync()
        {
            // Must be set before Cancel, so a read that wakes up with OperationCanceledException
            // passes the disposed filter and returns without reporting.
            disposed = true;
            lifetime.Cancel();
            lifetime.Dispose();
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// Builds a download name from the last successful read. For example, readFiscalDay 12,
        /// readReceiptNo 345 and ".pdf" give "elzab-12-345.pdf".
        /// </summary>
        private string FileName(string extension)
        {
            return "elzab-" + readFiscalDay.ToString() + "-" + readReceiptNo.ToString() + extension;
        }

        /// <summary>
        /// Draws one of two layouts with the same element ids, buttons and bindings, then appends
        /// the toast when a message is still pending. Each layout uses its own range of sequence
        /// numbers.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Used to format and parse the numeric inputs, so the bound values do not depend on
            // the current culture.
            var invariant = CultureInfo.InvariantCulture;

            // Rows selects the settings-row markup. The else branch draws the same controls as a
            // form grid under section headings.
            if (Rows)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "sv-row");
                builder.AddAttribute(2, "id", "r-raporty-elzab-blad");
                builder.AddAttribute(3, "data-keys", "opis błędu kod błędu elzab drukarka");
                builder.AddMarkupContent(4, "<div class=\"sv-row-text\"><label class=\"sv-label\" for=\"elzab-error-code\">Opis błędu ELZAB</label><span class=\"sv-desc\">Wpisz kod błędu — drukarka poda jego opis.</span></div>\r\n        ");
                builder.OpenElement(5, "div");
                builder.AddAttribute(6, "class", "sv-ctl");
                builder.OpenElement(7, "input");
                builder.AddAttribute(8, "id", "elzab-error-code");
                builder.AddAttribute(9, "class", "sv-in sv-in-num");
                builder.AddAttribute(10, "type", "number");
                builder.AddAttribute(11, "min", "0");
                // Passing the bool lets Blazor add the disabled attribute only when busy is true,
                // so the input locks while a read is running.
                builder.AddAttribute(12, "disabled", busy);
                // This value attribute, the binder on the next line and SetUpdatesAttributeName
                // together form the expanded form of @bind for a nullable int.
                builder.AddAttribute(13, "value", BindConverter.FormatValue(errorCode, invariant));
                // On change, the text is parsed with the invariant culture into errorCode; an
                // empty field becomes null.
                builder.AddAttribute(14, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => { errorCode = value; }, errorCode, invariant));
                // Tells the renderer that onchange updates the value attribute, so typed text and
                // the rendered value stay consistent when diffing.
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(15, "\r\n            ");
                builder.OpenElement(16, "button");
                builder.AddAttribute(17, "type", "button");
                builder.AddAttribute(18, "class", "sv-btn sv-btn-secondary");
                builder.AddAttribute(19, "id", "elzab-error-read");
                builder.AddAttribute(20, "disabled", busy);
                // The handler runs through an EventCallback on this component. Blazor re-renders
                // at the first incomplete await, which shows the busy state, and again when the
                // read finishes.
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadErrorAsync));
                builder.AddMarkupContent(22, "Odczytaj opis błędu");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();

                // The answer row appears only after a lookup has succeeded. A failed or running
                // lookup leaves errorText null.
                if (errorText != null)
                {
                    builder.OpenElement(23, "div");
                    builder.AddAttribute(24, "class", "sv-row");
                    builder.AddAttribute(25, "id", "r-raporty-elzab-odp");
                    builder.AddAttribute(26, "data-keys", "odpowiedź drukarki opis błędu");
                    builder.OpenElement(27, "div");
                    builder.AddAttribute(28, "class", "sv-row-text");
                    builder.OpenElement(29, "span");
                    builder.AddAttribute(30, "class", "sv-label");
                    builder.AddMarkupContent(31, "Odpowiedź drukarki — kod ");
                    builder.AddContent(32, readErrorCode);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(33, "\r\n            ");
                    builder.OpenElement(34, "div");
                    builder.AddAttribute(35, "class", "sv-ctl");
                    builder.OpenElement(36, "span");
                    builder.AddAttribute(37, "class", "sv-ro");
                    builder.AddAttribute(38, "id", "elzab-error-text");
                    builder.AddContent(39, errorText);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Checked again on every render, so a licence-mode change takes effect at the next
                // render.
                if (!LicenseMode.IsPaperOnly)
                {
                    builder.OpenElement(40, "div");
                    builder.AddAttribute(41, "class", "sv-row");
                    builder.AddAttribute(42, "id", "r-raporty-elzab-nr");
                    builder.AddAttribute(43, "data-keys", "numer paragonu w dobie e-paragon z pamięci elzab");
                    builder.AddMarkupContent(44, "<div class=\"sv-row-text\"><label class=\"sv-label\" for=\"elzab-receipt-no\">Numer paragonu w dobie</label><span class=\"sv-desc\">Numer paragonu w dobie z tej drukarki. Numer dokumentu jest innym numerem.</span></div>\r\n            ");
                    builder.OpenElement(45, "div");
                    builder.AddAttribute(46, "class", "sv-ctl");
                    builder.OpenElement(47, "input");
                    builder.AddAttribute(48, "id", "elzab-receipt-no");
                    builder.AddAttribute(49, "class", "sv-in sv-in-num");
                    builder.AddAttribute(50, "type", "number");
                    // The browser min attribute is only a hint. ReadJwsAsync still checks that the
                    // value is at least 1.
                    builder.AddAttribute(51, "min", "1");
                    builder.AddAttribute(52, "disabled", busy);
                    builder.AddAttribute(53, "value", BindConverter.FormatValue(receiptNo, invariant));
                    builder.AddAttribute(54, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => { receiptNo = value; }, receiptNo, invariant));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(55, "\r\n        ");

                    builder.OpenElement(56, "div");
                    builder.AddAttribute(57, "class", "sv-row");
                    builder.AddAttribute(58, "id", "r-raporty-elzab-doba");
                    builder.AddAttribute(59, "data-keys", "numer doby fiskalnej e-paragon z pamięci elzab");
                    builder.AddMarkupContent(60, "<div class=\"sv-row-text\"><label class=\"sv-label\" for=\"elzab-fiscal-day\">Numer doby fiskalnej</label><span class=\"sv-desc\">Numer doby fiskalnej z tej drukarki.</span></div>\r\n            ");
                    builder.OpenElement(61, "div");
                    builder.AddAttribute(62, "class", "sv-ctl");
                    builder.OpenElement(63, "input");
                    builder.AddAttribute(64, "id", "elzab-fiscal-day");
                    builder.AddAttribute(65, "class", "sv-in sv-in-num");
                    builder.AddAttribute(66, "type", "number");
                    builder.AddAttribute(67, "min", "1");
                    builder.AddAttribute(68, "disabled", busy);
                    builder.AddAttribute(69, "value", BindConverter.FormatValue(fiscalDay, invariant));
                    builder.AddAttribute(70, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => { fiscalDay = value; }, fiscalDay, invariant));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(71, "\r\n        ");

                    builder.OpenElement(72, "div");
                    builder.AddAttribute(73, "class", "sv-row");
                    builder.AddAttribute(74, "id", "r-raporty-elzab-pobierz");
                    builder.AddAttribute(75, "data-keys", "pobierz e-paragon z pamięci elzab historia jws pdf");
                    builder.AddMarkupContent(76, "<div class=\"sv-row-text\"><span class=\"sv-label\">Pobierz e-paragon z pamięci ELZAB</span><span class=\"sv-desc\">Odczyt nie wystawia paragonu i nie przypisuje go do zamówienia.</span></div>\r\n            ");
                    builder.OpenElement(77, "div");
                    builder.AddAttribute(78, "class", "sv-ctl");
                    builder.OpenElement(79, "button");
                    builder.AddAttribute(80, "type", "button");
                    builder.AddAttribute(81, "class", "sv-btn sv-btn-secondary");
                    builder.AddAttribute(82, "id", "elzab-history-read");
                    builder.AddAttribute(83, "disabled", busy);
                    builder.AddAttribute(84, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadJwsAsync));
                    // The label switches while busy, giving visible feedback during the first
                    // render inside the read.
                    builder.AddContent(85, busy ? "Odczytywanie…" : "Pobierz teraz");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();

                    // Results appear only after a fully validated read, and they disappear at the
                    // start of the next one.
                    if (jwsBase64 != null)
                    {
                        builder.OpenElement(86, "div");
                        builder.AddAttribute(87, "class", "sv-row");
                        builder.AddAttribute(88, "id", "r-raporty-elzab-wynik");
                        builder.AddAttribute(89, "data-keys", "pobrano e-paragon zapisz plik pdf");
                        builder.OpenElement(90, "div");
                        builder.AddAttribute(91, "class", "sv-row-text");
                        builder.AddMarkupContent(92, "<span class=\"sv-label\">Pobrany e-paragon</span>");
                        builder.OpenElement(93, "span");
                        builder.AddAttribute(94, "class", "sv-desc");
                        builder.AddAttribute(95, "id", "elzab-history-result");
                        builder.AddContent(96, "Pobrano e-paragon: numer dokumentu ");
                        builder.AddContent(97, documentNumber);
                        builder.AddContent(98, ", kwota ");
                        // Always shown with two decimals. For example, 12.5 prints as 12.50, with
                        // the decimal separator taken from the current culture.
                        builder.AddContent(99, total.ToString("0.00"));
                        builder.AddMarkupContent(100, " zł; numer w dobie ");
                        builder.AddContent(101, readReceiptNo);
                        builder.AddContent(102, ", doba ");
                        builder.AddContent(103, readFiscalDay);
                        builder.AddContent(104, ".");
                        builder.CloseElement();
                        builder.CloseElement();
                        builder.AddMarkupContent(105, "\r\n                ");
                        builder.OpenElement(106, "div");
                        builder.AddAttribute(107, "class", "sv-ctl");
                        builder.OpenElement(108, "a");
                        builder.AddAttribute(109, "class", "sv-btn sv-btn-secondary");
                        // The octet-stream type makes the browser save the JWS text as a file.
                        builder.AddAttribute(110, "href", "data:application/octet-stream;base64," + jwsBase64);
                        // The download attribute sets the saved file name to the one FileName
                        // builds.
                        builder.AddAttribute(111, "download", FileName(".jws"));
                        builder.AddContent(112, "Zapisz plik techniczny");
                        builder.CloseElement();
                        // The PDF link is drawn only when the visualisation was built. The JWS
                        // link is drawn whenever a JWS was read.
                        if (pdfBase64 != null)
                        {
                            builder.OpenElement(113, "a");
                            builder.AddAttribute(114, "class", "sv-btn sv-btn-secondary");
                            builder.AddAttribute(115, "href", "data:application/pdf;base64," + pdfBase64);
                            builder.AddAttribute(116, "download", FileName(".pdf"));
                            builder.AddContent(117, "Zapisz PDF");
                            builder.CloseElement();
                        }
                        builder.CloseElement();
                        builder.CloseElement();
                    }
                }
            }
            else
            {
                // Form layout. It uses the same element ids, field bindings and read handlers as
                // the rows layout above, with different CSS classes and headings.
                builder.AddMarkupContent(118, "<div class=\"section-divider\"></div>\r\n");
                builder.AddMarkupContent(119, "<h4>Opis błędu ELZAB</h4>\r\n");
                builder.OpenElement(120, "div");
                builder.AddAttribute(121, "class", "form-grid");
                builder.OpenElement(122, "div");
                builder.AddAttribute(123, "class", "form-field");
                builder.AddMarkupContent(124, "<label class=\"form-label-modern\" for=\"elzab-error-code\">Kod błędu</label>\r\n        ");
                builder.OpenElement(125, "input");
                builder.AddAttribute(126, "id", "elzab-error-code");
                builder.AddAttribute(127, "class", "modern-input");
                builder.AddAttribute(128, "type", "number");
                builder.AddAttribute(129, "min", "0");
                builder.AddAttribute(130, "disabled", busy);
                // Same nullable-int binding as in the rows layout, with the same invariant
                // culture, so both layouts read and write the same field.
                builder.AddAttribute(131, "value", BindConverter.FormatValue(errorCode, invariant));
                builder.AddAttribute(132, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => { errorCode = value; }, errorCode, invariant));
                builder.SetUpdatesAttributeName("value");
                builder.CloseElement();
                builder.AddMarkupContent(133, "\r\n        ");
                builder.OpenElement(134, "button");
                builder.AddAttribute(135, "type", "button");
                builder.AddAttribute(136, "class", "modern-btn btn-gradient-info");
                builder.AddAttribute(137, "id", "elzab-error-read");
                builder.AddAttribute(138, "disabled", busy);
                builder.AddAttribute(139, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadErrorAsync));
                builder.AddMarkupContent(140, "Odczytaj opis błędu");
                builder.CloseElement();
                builder.CloseElement();
                if (errorText != null)
                {
                    builder.OpenElement(141, "div");
                    builder.AddAttribute(142, "class", "form-field");
                    builder.OpenElement(143, "span");
                    builder.AddAttribute(144, "class", "form-label-modern");
                    builder.AddMarkupContent(145, "Odpowiedź drukarki — kod ");
                    builder.AddContent(146, readErrorCode);
                    builder.CloseElement();
                    builder.AddMarkupContent(147, "\r\n            ");
                    builder.OpenElement(148, "div");
                    builder.AddAttribute(149, "class", "readonly-value");
                    builder.AddAttribute(150, "id", "elzab-error-text");
                    builder.AddContent(151, errorText);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                builder.CloseElement();

                // As in the rows layout, a paper-only licence hides all JWS inputs and results.
                if (!LicenseMode.IsPaperOnly)
                {
                    builder.AddMarkupContent(152, "<div class=\"section-divider\"></div>\r\n");
                    builder.AddMarkupContent(153, "<h4>Pobierz e-paragon z pamięci ELZAB</h4>\r\n");
                    builder.AddMarkupContent(154, "<p>Podaj numer paragonu w dobie i numer doby fiskalnej z tej drukarki. Numer dokumentu jest innym numerem. Odczyt nie wystawia paragonu i nie przypisuje go do zamówienia.</p>\r\n");
                    builder.OpenElement(155, "div");
                    builder.AddAttribute(156, "class", "form-grid");
                    builder.OpenElement(157, "div");
                    builder.AddAttribute(158, "class", "form-field");
                    builder.AddMarkupContent(159, "<label class=\"form-label-modern\" for=\"elzab-receipt-no\">Numer paragonu w dobie</label>\r\n        ");
                    builder.OpenElement(160, "input");
                    builder.AddAttribute(161, "id", "elzab-receipt-no");
                    builder.AddAttribute(162, "class", "modern-input");
                    builder.AddAttribute(163, "type", "number");
                    builder.AddAttribute(164, "min", "1");
                    builder.AddAttribute(165, "disabled", busy);
                    builder.AddAttribute(166, "value", BindConverter.FormatValue(receiptNo, invariant));
                    builder.AddAttribute(167, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => { receiptNo = value; }, receiptNo, invariant));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(168, "\r\n    ");
                    builder.OpenElement(169, "div");
                    builder.AddAttribute(170, "class", "form-field");
                    builder.AddMarkupContent(171, "<label class=\"form-label-modern\" for=\"elzab-fiscal-day\">Numer doby fiskalnej</label>\r\n        ");
                    builder.OpenElement(172, "input");
                    builder.AddAttribute(173, "id", "elzab-fiscal-day");
                    builder.AddAttribute(174, "class", "modern-input");
                    builder.AddAttribute(175, "type", "number");
                    builder.AddAttribute(176, "min", "1");
                    builder.AddAttribute(177, "disabled", busy);
                    builder.AddAttribute(178, "value", BindConverter.FormatValue(fiscalDay, invariant));
                    builder.AddAttribute(179, "onchange", EventCallback.Factory.CreateBinder(this, (int? value) => { fiscalDay = value; }, fiscalDay, invariant));
                    builder.SetUpdatesAttributeName("value");
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(180, "\r\n");
                    builder.OpenElement(181, "button");
                    builder.AddAttribute(182, "type", "button");
                    builder.AddAttribute(183, "class", "modern-btn btn-gradient-primary");
                    builder.AddAttribute(184, "id", "elzab-history-read");
                    builder.AddAttribute(185, "disabled", busy);
                    builder.AddAttribute(186, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ReadJwsAsync));
                    builder.AddContent(187, busy ? "Odczytywanie…" : "Pobierz teraz");
                    builder.CloseElement();

                    // Unlike the rows layout, the result text and download links are drawn
                    // directly after the button, not inside a row container.
                    if (jwsBase64 != null)
                    {
                        builder.OpenElement(188, "div");
                        builder.AddAttribute(189, "class", "info-banner");
                        builder.AddAttribute(190, "id", "elzab-history-result");
                        builder.AddContent(191, "Pobrano e-paragon: numer dokumentu ");
                        builder.AddContent(192, documentNumber);
                        builder.AddContent(193, ", kwota ");
                        builder.AddContent(194, total.ToString("0.00"));
                        builder.AddMarkupContent(195, " zł; numer w dobie ");
                        builder.AddContent(196, readReceiptNo);
                        builder.AddContent(197, ", doba ");
                        builder.AddContent(198, readFiscalDay);
                        builder.AddContent(199, ".");
                        builder.CloseElement();
                        builder.AddMarkupContent(200, "\r\n    ");
                        builder.OpenElement(201, "a");
                        builder.AddAttribute(202, "class", "modern-btn btn-gradient-success");
                        builder.AddAttribute(203, "href", "data:application/octet-stream;base64," + jwsBase64);
                        builder.AddAttribute(204, "download", FileName(".jws"));
                        builder.AddContent(205, "Zapisz plik techniczny");
                        builder.CloseElement();
                        if (pdfBase64 != null)
                        {
                            builder.OpenElement(206, "a");
                            builder.AddAttribute(207, "class", "modern-btn btn-gradient-primary");
                            builder.AddAttribute(208, "href", "data:application/pdf;base64," + pdfBase64);
                            builder.AddAttribute(209, "download", FileName(".pdf"));
                            builder.AddContent(210, "Zapisz PDF");
                            builder.CloseElement();
                        }
                    }
                }
            }

            // Present only when NotifyAsync found no handler to take the message, or before the
            // first notification of a read.
            if (message != null)
            {
                builder.OpenElement(211, "div");
                // failed chooses the error or success style, matching the callback NotifyAsync
                // would have used.
                builder.AddAttribute(212, "class", "toast-notification " + (failed ? "toast-error" : "toast-success"));
                builder.AddAttribute(213, "role", "status");
                builder.OpenElement(214, "div");
                builder.AddAttribute(215, "class", "toast-content");
                builder.AddContent(216, message);
                builder.AddContent(217, " ");
                builder.OpenElement(218, "button");
                builder.AddAttribute(219, "type", "button");
                builder.AddAttribute(220, "class", "toast-close-btn");
                // Closing only clears the pending text. The EventCallback re-renders this
                // component, which removes the toast.
                builder.AddAttribute(221, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { message = null; }));
                builder.AddMarkupContent(222, "×");
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }
        }
    }
}
