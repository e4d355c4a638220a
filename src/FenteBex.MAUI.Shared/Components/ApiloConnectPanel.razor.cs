/*
 * Lets the user connect the shop to Apilo, either with an authorization code or with ready access
 * and refresh keys, and lets them remove the stored key. The connection service does the work, and
 * the component keeps only form fields, an error text and a busy flag. After each connect or
 * disconnect the component reloads the status from the service and reports a message through
 * ConnectionChanged. A confirmation modal guards disconnecting, and it is focused once after it
 * first renders.
 */
using FenteBex.MAUI.Shared.Services.Apilo;
using FenteBex.Printers;
using CalmeZa.Shared;
using CalmeZa.Shared.Apilo;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>Połączenie sklepu z Apilo: adres panelu, Client ID, Client Secret oraz kod autoryzacji
/// albo gotowe klucze.</summary>
public partial class ApiloConnectPanel : ComponentBase
{
    /// <summary>
    /// Values of _mode, which picks the connection path in AuthorizeApilo.
    /// </summary>
    private const string ModeCode = "code";
    private const string ModeKeys = "keys";

    [Parameter] [EditorRequired] public FiscalUserSettings Settings { get; set; } = null!;
    /// <summary>Wywoływane po zmianie adresu panelu Apilo.</summary>
    [Parameter] public EventCallback Changed { get; set; }
    /// <summary>Komunikat po połączeniu albo usunięciu klucza Apilo.</summary>
    [Parameter] public EventCallback<string> ConnectionChanged { get; set; }
    /// <summary>Układ wierszami w widoku ustawień. Domyślnie zwykłe pola formularza.</summary>
    [Parameter] public bool Rows { get; set; }

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private ApiloConnectionService Connection { get; set; } = null!;

    /// <summary>
    /// Placeholder status of "not connected", used until OnParametersSet reads the real one.
    /// </summary>
    private ApiloConnectionStatus _status = new(false, null, null, false, false, null, null);

    private string _mode = ModeCode;
    private string _clientId = "";
    private string _clientSecret = "";
    private string _code = "";
    private string _accessKey = "";
    private string _refreshKey = "";

    private bool UseReadyKeys => _mode == ModeKeys;
    private string CreateAppLink => ApiloMessages.CreateAppLink(Settings.ApiBaseUrl);

    private string _error = "";
    private bool _busy;
    private bool _confirmReconnect;
    private bool _focusModal;
    private ElementReference _modalRef;

    /// <summary>
    /// The status is reloaded from the service each time the parent passes parameters.
    /// </summary>
    protected override void OnParametersSet() =>
        _status = Connection.GetStatus();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Both flags must be set, so focus happens once, after the render that shows the modal.
        if (_focusModal && _confirmReconnect)
        {
            _focusModal = false;
            // A focus failure is ignored and the modal stays open.
            try { await _modalRef.FocusAsync(); }
            catch { /* okno zostaje bez fokusa */ }
        }
    }

    private async Task OnAddressChanged() => await Changed.InvokeAsync();

    private async Task OpenCreateApp()
    {
        // Nothing opens when no link can be built from the API base URL; otherwise the browser's
        // window.open shows it in a new tab.
        if (!string.IsNullOrEmpty(CreateAppLink))
            await JS.InvokeVoidAsync("open", CreateAppLink, "_blank");
    }

    private async Task AuthorizeApilo()
    {
        _error = "";
        _busy = true;
        try
        {
            var who = UseReadyKeys
                ? await Connection.ConnectWithTokensAsync(Settings, _clientId, _clientSecret, _accessKey,
                    _refreshKey)
                : await Connection.ConnectWithCodeAsync(Settings, _clientId, _clientSecret, _code);

            // Secrets and codes are cleared only after a successful connect, and the Client ID
            // stays in the form.
            _clientSecret = _code = _accessKey = _refreshKey = "";
            _status = Connection.GetStatus();
            // The application name is added to the message only when the service returned one that
            // is not blank.
            await ConnectionChanged.InvokeAsync(string.IsNullOrWhiteSpace(who.Name)
                ? "Połączono z Apilo."
                : "Połączono z Apilo (aplikacja: " + who.Name + ").");
        }
        catch (ApiloPermissionException)
        {
            _error = "Apilo nie przyjęło tego klucza. Aplikację w Apilo załóż wyłącznie przez ten link. Klucz" +
                     " założony w inny sposób pozwoli czytać paragony, ale program nie oznaczy ich jako wydrukowanych.";
        }
        catch (ApiloException e)
        {
            // Any other exception type passes to the caller, after the finally block has cleared
            // _busy.
            _error = e.Message;
        }
        finally
        {
            // Runs on success and on failure, so the form is never left busy.
            _busy = false;
        }
    }

    private void AskReconnect()
    {
        _confirmReconnect = true;
        // Makes OnAfterRenderAsync move focus into the modal once it renders.
        _focusModal = true;
    }

    private void CancelReconnect() => _confirmReconnect = false;

    private void OnModalKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Escape") CancelReconnect();
    }

    private async Task ConfirmReconnectAsync()
    {
        _confirmReconnect = false;
        _error = "";
        // Prefills the Client ID from the current connection so that reconnecting needs only the
        // secret and a new code.
        _clientId = _status.ClientId ?? "";
        _clientSecret = _code = _accessKey = _refreshKey = "";
        _mode = ModeCode;

        // Disconnects first, then reads the status again so the panel shows the removed key.
        Connection.Disconnect(Settings);
        _status = Connection.GetStatus();
        await ConnectionChanged.InvokeAsync("Usunięto klucz Apilo. Fiskalizacja z Apilo czeka na ponowne połączenie.");
    }
}
