/*
 * Event handlers for the home settings page. Some react to settings-saved and pause-changed events
 * raised on other threads. Some toggles write straight to the guard config file, while form edits
 * only mark the page dirty through CheckForChanges. Others block navigation while changes are
 * unsaved, drive printer operations, and manage the receipt queues. Most async actions share one
 * pattern: clear err and info, raise loading with an overlayText, render through
 * InvokeAsync(StateHasChanged), run the call, then reset loading and the overlay in finally so
 * they are cleared even after an exception. err and info are the single message channel to the UI,
 * and later steps in one handler overwrite earlier ones.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using System.Text.RegularExpressions;
using System;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using MidaDex;

namespace FenteBex.MAUI.Shared.Pages;

public partial class Home : IDisposable
{
    /// <summary>
    /// Reakcja na zapis ustawień wykonany poza tą stroną — odświeża stan
    /// fiskalizacji widoczny w formularzu.
    /// </summary>
    private void OnSettingsSavedElsewhere()
    {
        // Health is refreshed only when _healthTimer is non-null; the returned task is discarded
        // so the code raising the event does not wait for it.
        if (_healthTimer != null) _ = RefreshHealthAsync();

        // Strona jest wywoływana z innego wątku — bez marshalowania przez
        // InvokeAsync StateHasChanged rzuca wyjątek.
        //
        // Wszystko owijam w try/catch — strona może być właśnie wyłączana
        // (Dispose dochodzi równolegle).
        _ = InvokeAsync(() =>
        {
            try
            {
                // Rereads the persisted settings instead of relying on an event payload; only
                // StartFiscalization is synced here, and every other field the user is editing
                // stays as it is.
                var fresh = fiscalSettingsResolver.GetFiscalUserSettings();
                // When the flag is unchanged this returns early, so there is no dirty check and no
                // re-render.
                if (settings.StartFiscalization == fresh.StartFiscalization) return;

                // Both copies get the new value, so CheckForChanges does not count a save made
                // elsewhere as an unsaved edit on this page.
                settings.StartFiscalization = fresh.StartFiscalization;
                originalSettings.StartFiscalization = fresh.StartFiscalization;
                // The dirty flag is recomputed because other fields may still differ between
                // settings and originalSettings.
                CheckForChanges();
                StateHasChanged();
            }
            catch
            {
                // Strona może być w trakcie zwalniania — ignoruję.
            }
        });
    }

    /// <summary>
    /// Planowa zmiana trybu (Guard może przepisać settings już po otwarciu strony).
    /// </summary>
    private void OnPauseChanged()
    {
        // Same discarded health refresh as in OnSettingsSavedElsewhere, guarded by the same timer
        // check.
        if (_healthTimer != null) _ = RefreshHealthAsync();
        _ = InvokeAsync(() =>
        {
            // _pauseInfo feeds FiscalButtonClass; exceptions are swallowed for the same teardown
            // race as in OnSettingsSavedElsewhere.
            try { _pauseInfo = pauseEvaluator.Current; StateHasChanged(); } catch { }
        });
    }

    /// <summary>
    /// Klasa przycisku fiskalizacji — gdy fiskalizacja włączona, ale zaplanowane
    /// okno pauzy aktualnie trwa, wyróżniamy go żółto zamiast zielono,
    /// żeby operator od razu zobaczył, że program NIE fiskalizuje mimo
    /// zaznaczonego checkboxa.
    /// </summary>
    private string FiscalButtonClass
    {
        get
        {
            // Three outcomes. An unchecked flag gives inactive. A checked flag with a non-null
            // _pauseInfo gives paused. Otherwise it is active. For example, StartFiscalization
            // true with a current pause gives "fiscalization-paused".
            if (!settings.StartFiscalization) return "fiscalization-inactive";
            return _pauseInfo != null ? "fiscalization-paused" : "fiscalization-active";
        }
    }

    /// <summary>Odrejestrowanie subskrypcji zmiany ustawień — bez tego następne wejście na stronę dodaje kolejny handler.</summary>
    public void Dispose()
    {
        // The timer is disposed before unsubscribing, so no new health refresh is started by it
        // during teardown.
        _healthTimer?.Dispose();
        fiscalSettingsResolver.SettingsSaved -= OnSettingsSavedElsewhere;
        pauseEvaluator.Changed -= OnPauseChanged;
    }

    private void ToggleAutoStart(ChangeEventArgs e)
    {
        // Only a boxed true counts as on; null or any non-bool value means off.
        bool newValue = e.Value is bool b && b;
        try
        {
            // autoStartEnabled changes only after the service call returns, so on an exception the
            // checkbox state field keeps its previous value and only err is set.
            _autoStartService.SetAutoStart(newValue);
            autoStartEnabled = newValue;
        }
        catch (Exception ex)
        {
            err = $"Błąd zmiany autostartu: {ex.Message}";
        }
        StateHasChanged();
    }

    private void ToggleUseBetaUpdate(ChangeEventArgs e)
    {
        bool value = e.Value is bool b && b;
        try
        {
            // Load, modify and save of the guard config happens immediately and does not wait for
            // the main save; useBetaUpdate is set only after Save returns without throwing.
            var cfg = GuardConfigReader.Load();
            cfg.UseBeta = value;
            cfg.Save();
            useBetaUpdate = value;
            info = value
                ? "🧪 Kanał beta włączony — kolejne aktualizacje pójdą z kanału testowego."
                : "✓ Kanał stabilny — kolejne aktualizacje pójdą z kanału produkcyjnego.";
        }
        catch (Exception ex)
        {
            err = $"Błąd zapisu kanału aktualizacji: {ex.Message}";
        }
        StateHasChanged();
    }

    /// <summary>
    /// Zapis od razu po wpisaniu (nie czekam na "Zapisz ustawienia").
    /// Godziny spoza zakresu 0–23 są ignorowane.
    /// </summary>
    private void OnUpdateCheckHourChanged(ChangeEventArgs e)
    {
        // Input that is not a number or is outside 0 to 23 is dropped with no message, keeping the
        // stored hour. For example, "24" and "-1" return here, while "7" saves 07:00.
        if (!int.TryParse(e.Value?.ToString(), out int hour) || hour < 0 || hour > 23)
            return;
        try
        {
            var cfg = GuardConfigReader.Load();
            cfg.ServiceUpdateCheckHour = hour;
            // The minute is always reset to 0, so the stored schedule matches the whole hour shown
            // in the message.
            cfg.ServiceUpdateCheckMinute = 0;
            cfg.Save();
            updateCheckHour = hour;
            updateCheckMinute = 0;
            info = $"⏰ Godzina nocnej aktualizacji ustawiona na {hour:D2}:00.";
        }
        catch (Exception ex)
        {
            err = $"Błąd zapisu godziny aktualizacji: {ex.Message}";
        }
        StateHasChanged();
    }

    private void ToggleDailyReportDay(DayOfWeek day)
    {
        // Membership decides add or remove, so repeated clicks on one day alternate between the
        // two.
        if (settings.DailyReportDays.Contains(day)) settings.DailyReportDays.Remove(day);
        else settings.DailyReportDays.Add(day);
        CheckForChanges();
    }

    private void OnDailyReportTimeChanged(ChangeEventArgs e)
    {
        // <input type="time"> daje wartość w formacie "HH:mm" — bezpośrednio do TimeSpan.
        if (TimeSpan.TryParse(e.Value?.ToString(), out var t))
        {
            // Input that fails to parse leaves the previous time and does not mark the form dirty.
            // For example, "06:30" becomes 6 h 30 min.
            settings.DailyReportTime = t;
            CheckForChanges();
        }
    }

    private void OnSqlQuietStartChanged(ChangeEventArgs e)
    {
        // Ten sam format <input type="time"> co dla raportu dobowego — "HH:mm" bezpośrednio do TimeSpan.
        if (TimeSpan.TryParse(e.Value?.ToString(), out var t))
        {
            settings.SqlQuietHoursStart = t;
            CheckForChanges();
        }
    }

    private void OnSqlQuietEndChanged(ChangeEventArgs e)
    {
        // Parsed the same way as the start time; the end is stored independently and is not
        // compared with the start.
        if (TimeSpan.TryParse(e.Value?.ToString(), out var t))
        {
            settings.SqlQuietHoursEnd = t;
            CheckForChanges();
        }
    }

    private void OnErpStartDateChanged(ChangeEventArgs e)
    {
        // <input type="date"> daje "yyyy-MM-dd" — zapisuję samą datę (bez czasu).
        var raw = e.Value?.ToString();
        // Empty or whitespace input clears the date. Non-empty text that fails to parse keeps the
        // old value, but CheckForChanges still runs.
        if (string.IsNullOrWhiteSpace(raw))
            settings.ERPStartDate = null;
        else if (DateTime.TryParse(raw, out var d))
            settings.ERPStartDate = d.Date;
        CheckForChanges();
    }

    private void ClearErpStartDate()
    {
        settings.ERPStartDate = null;
        CheckForChanges();
    }

    private void OnBeforeInternalNavigation(LocationChangingContext context)
    {
        // Jeśli mamy niezapisane zmiany, blokujemy nawigację
        if (hasUnsavedChanges)
        {
            // Only this navigation attempt is cancelled; the context is kept in navigationContext
            // so the modal buttons can repeat it with its TargetLocation.
            context.PreventNavigation(); // Blokujemy zmianę strony
                                         // Wyświetlamy modal Blazora
            showUnsavedModal = true;
            navigationContext = context;
            StateHasChanged(); // Odświeżamy widok, żeby pokazać modal
        }
    }




    private async Task SaveAndNavigate()
    {
        // The stored navigation is started only after SaveSettings has finished and the modal is
        // hidden.
        await SaveSettings();
        showUnsavedModal = false;
        if (navigationContext != null)
        {
            // NavigateTo passes through OnBeforeInternalNavigation again, so the page is left only
            // if hasUnsavedChanges is false by then.
            navigationManager.NavigateTo(navigationContext.TargetLocation);
        }
    }


    private void DiscardAndNavigate()
    {
        // Clearing hasUnsavedChanges before NavigateTo lets the repeated navigation pass the guard
        // in OnBeforeInternalNavigation instead of reopening the modal.
        hasUnsavedChanges = false; // Odrzucamy zmiany
        showUnsavedModal = false;

        if (navigationContext != null)
        {
            navigationManager.NavigateTo(navigationContext.TargetLocation);
        }
    }


    private void CancelNavigation()
    {
        showUnsavedModal = false;
        // Dropping the context means a later save or discard has no target to navigate to.
        navigationContext = null;
        StateHasChanged(); // Odświeżamy UI
    }


    /// <summary>
    /// Otwiera stronę pobierania aktualizacji.
    /// </summary>
    private async Task OpenUpdateDownloadPage()
    {
        // Earlier messages are cleared; an explicit re-render happens only in the failure branch.
        err = ""; info = "";
        try
        {
            await _versionCheckService.OpenDownloadPage();
        }
        catch (Exception ex)
        {
            err = $"Nie udało się otworzyć strony pobierania: {ex.Message}";
            await InvokeAsync(StateHasChanged);
        }
    }



    /// <summary>
    /// Wysyłka ustawień e-paragonu i kodowania CP1250 do drukarki, niezależnie
    /// od SaveSettings.
    /// </summary>
    private async Task SetEparagonDetails()
    {
        err = "";
        info = "";
        loading = true;
        // Rozróżniam "wysyłka ustawień eParagonu + kodowania" od "tylko wysyłanie
        // CP1250 bez ruszania eParagonu", żeby komunikat mówił, co faktycznie robimy.
        bool paperOnly = IsPaperOnly;
        overlayText = paperOnly
            ? "Wysyłanie kodowania polskich znaków (CP1250) do drukarki..."
            : "Wysyłanie ustawień do drukarki (eParagon + kodowanie CP1250)...";
        await InvokeAsync(StateHasChanged);
        try
        {
            if (paperOnly)
            {
                // The connector is rebuilt from the current connection details before use, so
                // edits made on the form reach the printer.
                settings.PrinterConnectionDetails.SetPrinterConnector(_printerLogger);
                await settings.PrinterConnectionDetails.PrinterConnector.SetEncoding();
                info = "Kodowanie polskich znaków zostało zapisane w drukarce.";
            }
            else
            {
                // The full path sends eParagon settings together with encoding, using the base URL
                // resolved from the backup-server choice and the server list.
                await PrinterSetupHelper.SendSettingsAndEncodingAsync(
                    settings, _printerLogger,
                    EparagonBackupRouting.ResolvePrinterDefaultBaseUrl(settings, eparagonServers));
                info = "Ustawienia eParagon oraz kodowanie CP1250 zostały wysłane do drukarki. Sprawdź przez przycisk 'Pokaż Ustawienia'.";
            }
            // Reached only if the send did not throw; MarkSent records the settings object as the
            // one now in the printer.
            _printerSettingsSent.MarkSent(settings);
        }
        catch (Exception ex)
        {
            err = ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Wywoływane gdy toggle "używaj awaryjnego serwera" zmienia stan.
    /// Otwiera modal, w którym user potwierdza zapis i wysyłkę ustawień
    /// albo cofa zmianę.
    /// </summary>
    private void OnBackupServerToggled()
    {
        // Toggle zmienił już wartość zanim user kliknie OK — zapamiętuję wartość
        // sprzed zmiany, żeby przy Anuluj móc wrócić.
        backupSwitchPreviousValue = !settings.EparagonUseBackupServer;
        // The previous value is the negation because the boolean toggle has already flipped by the
        // time this runs.
        showBackupSwitchModal = true;
        focusBackupSwitchModal = true;
        // settings already holds the new value before confirmation, so the dirty check runs now.
        CheckForChanges();
    }

    private void CancelBackupSwitch()
    {
        // Restores the pre-toggle value captured in OnBackupServerToggled, so both Cancel and
        // Escape undo the switch.
        settings.EparagonUseBackupServer = backupSwitchPreviousValue;
        showBackupSwitchModal = false;
        CheckForChanges();
    }

    /// <summary>
    /// Esc wewnątrz modalu — wciska "Anuluj" (cofa toggle).
    /// </summary>
    private void OnBackupSwitchModalKeyDown(KeyboardEventArgs e)
    {
        // Every key other than Escape is ignored.
        if (e.Key == "Escape")
            CancelBackupSwitch();
    }

    private async Task ConfirmBackupSwitch()
    {
        showBackupSwitchModal = false;
        // Najpierw zapis ustawień, dopiero potem wysyłka do drukarki.
        await SaveSettings();
        // A non-empty err after SaveSettings stops the flow here, so the printer is not sent
        // settings that failed to save.
        if (!string.IsNullOrEmpty(err))
            return;
        // SetEparagonDetails clears err and info at its start, so err afterwards reflects only the
        // printer send.
        await SetEparagonDetails();
        if (string.IsNullOrEmpty(err))
        {
            // On success this replaces the info set by SetEparagonDetails. The resolved printer
            // base URL is compared with one fixed address to tell the operator whether the main or
            // backup server is in use.
            info = EparagonBackupRouting.ResolvePrinterDefaultBaseUrl(settings, eparagonServers) == "https://receipts.vendor.example"
                ? "Ustawienia zapisane i wysłane do drukarki — e-paragony idą przez serwer główny."
                : "Ustawienia zapisane i wysłane do drukarki — e-paragony idą przez serwer awaryjny.";
            await InvokeAsync(StateHasChanged);
        }
    }


    /// <summary>
    /// Wysyłka konfiguracji sieci (IP/DHCP/maska/gateway/DNS) do drukarki,
    /// a potem oczekiwanie aż drukarka znów odpowie.
    /// </summary>
    private async Task SendNetworkConfig()
    {
        // netConfigLoaded must be true, meaning the network fields were filled by an actual read
        // from the printer; otherwise only err is set.
        if (!netConfigLoaded)
        {
            err = "Najpierw kliknij \"Pokaż Ustawienia\" — bez realnego odczytu nie wiemy co jest aktualnie ustawione i wysyłka mogłaby przepisać działającą konfigurację placeholderami.";
            return;
        }
        err = ""; info = "";
        loading = true;
        overlayText = "Wysyłanie konfiguracji sieci do drukarki...";
        await InvokeAsync(StateHasChanged);
        try
        {
            settings.PrinterConnectionDetails.SetPrinterConnector(_printerLogger);
            // An interface number of 0 or below falls back to 1.
            var cfg = new NetworkConfig
            {
                InterfaceNo = netInterfaceNo > 0 ? netInterfaceNo : 1,
                Dhcp = netDhcp,
                IpAddress = netIp,
                SubnetMask = netMask,
                Gateway = netGateway,
                Dns1 = netDns1,
                Dns2 = netDns2
            };
            await settings.PrinterConnectionDetails.PrinterConnector.SetNetworkConfig(cfg);

            // Statyczny IP z edytowanego pola trafia TEŻ do settings — inaczej
            // aplikacja dalej łączyłaby się ze starym adresem.
            if (!cfg.Dhcp && !string.IsNullOrWhiteSpace(cfg.IpAddress)
                && settings.PrinterConnectionDetails.IpAddress != cfg.IpAddress)
            {
                // Only a static address that differs from the stored one is copied into settings.
                // With DHCP the application address is left alone because the new address is not
                // known here.
                settings.PrinterConnectionDetails.IpAddress = cfg.IpAddress;
                CheckForChanges();
            }

            overlayText = "Czekam aż drukarka wróci na sieć (max 30 s)...";
            await InvokeAsync(StateHasChanged);
            // Świeży connector z aktualnym settings.PrinterConnectionDetails.IpAddress.
            settings.PrinterConnectionDetails.SetPrinterConnector(_printerLogger);
            // Polling waits 2 s before each ping and stops once 30 s have elapsed, which gives
            // about 15 attempts; a ping that throws counts as not yet online. For example, an
            // answer on the third ping reports about 6 s.
            var pingStart = DateTime.Now;
            bool backOnline = false;
            while ((DateTime.Now - pingStart).TotalSeconds < 30)
            {
                await Task.Delay(2000);
                try
                {
                    if (await settings.PrinterConnectionDetails.PrinterConnector.Ping())
                    {
                        backOnline = true;
                        break;
                    }
                }
                catch { /* jeszcze niedostępna, ponawiam */ }
            }
            if (backOnline)
            {
                // Elapsed time is truncated to whole seconds for the message.
                int seconds = (int)(DateTime.Now - pingStart).TotalSeconds;
                info = cfg.Dhcp
                    ? "Drukarka skonfigurowana na DHCP. Adres aplikacji zostaw bez zmian albo zaktualizuj ręcznie po sprawdzeniu który IP drukarka dostała."
                    : $"Drukarka skonfigurowana na statyczny IP {cfg.IpAddress} i odpowiada (po {seconds} s). Adres aplikacji został zaktualizowany — pamiętaj zapisać ustawienia.";
            }
            else
            {
                // The config was sent, but no answer within the window is reported as an error
                // rather than info.
                err = "Konfiguracja wysłana, ale drukarka nie odpowiada przez 30 s. Sprawdź adres IP fizycznie na wyświetlaczu drukarki i ewentualnie zrestartuj urządzenie.";
            }
        }
        catch (Exception ex)
        {
            err = "Błąd konfiguracji sieci: " + ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task PrintDailyReport()
    {
        err = "";
        info = "";
        loading = true;
        overlayText = "Drukowanie raportu dobowego...";
        await InvokeAsync(StateHasChanged);
        // The serial is captured before the try, so every history entry written below uses the
        // same value.
        var serial = settings.PrinterConnectionDetails.SerialNumber;
        bool printed = false;
        try
        {
            // Tryb bezpapierowy raportu brany z aktualnie zapisanych ustawień.
            bool paperless = fiscalSettingsResolver.GetFiscalUserSettings().PrinterConnectionDetails?.DailyReportPaperless ?? false;
            settings.PrinterConnectionDetails.DailyReportPaperless = paperless;
            settings.PrinterConnectionDetails.SetPrinterConnector(_printerLogger);
            var printer = settings.PrinterConnectionDetails.PrinterConnector;
            // The report pointer is read before printing so the later read can confirm that a new
            // report appeared; it may be null.
            var before = await dailyReportReader.TryGetPointerAsync(printer);
            await printer.PrintDailyReport();
            // printed is set immediately after the print call so the catch block knows whether the
            // report itself went through.
            printed = true;
            // Success is recorded as soon as the print call returns; a later failed confirmation
            // adds a second entry marked as failed.
            await databaseTools.SaveDailyReportHistory(true, null, serial);

            overlayText = "Odczytuję raport z drukarki...";
            await InvokeAsync(StateHasChanged);
            var confirmation = await dailyReportReader.ReadAfterProgramReportAsync(printer, before, paperless);
            // An unconfirmed result counts as a failure only when the before-pointer was known;
            // without it, the confirmation message is shown as info.
            if (!confirmation.Confirmed && before != null)
            {
                await databaseTools.SaveDailyReportHistory(false, confirmation.Message, serial);
                err = confirmation.Message;
                return;
            }
            info = confirmation.Confirmed
                ? "Raport dobowy wykonany. " + confirmation.Message
                : confirmation.Message;
        }
        catch (DailyReportPaperRestoreException exRestore)
        {
            // This exception means the report was printed but restoring paper output failed, so
            // history records success while the error is logged and shown.
            await databaseTools.SaveDailyReportHistory(true, null, serial);
            _printerLogger.LogError(exRestore, "Raport dobowy wykonany, ale przywrócenie wydruku wymaga sprawdzenia.");
            err = exRestore.Message;
        }
        catch (Exception ex)
        {
            err = "Błąd drukowania raportu dobowego: " + ex.Message;
            // A failure entry is written only when printing itself did not complete; errors from
            // that history write are swallowed so the original err stays.
            if (!printed)
            {
                try { await databaseTools.SaveDailyReportHistory(false, ex.Message, serial); } catch { }
            }
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }
    /// <summary>
    /// Odczyt z drukarki, czy raport dobowy jest bezpapierowy, i uzgodnienie
    /// tego z zapisanymi ustawieniami. W trybie cichym (silent) błąd odczytu
    /// nie jest pokazywany.
    /// </summary>
    private async Task LoadPaperlessStateAsync(bool silent)
    {
        // Re-entrancy guard: a call made while another is running returns at once without any
        // message.
        if (paperlessBusy) return;
        paperlessBusy = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // Works through the persisted settings' connector and writes changes back through the
            // resolver, not through the form.
            var pcd = fiscalSettingsResolver.GetFiscalUserSettings().PrinterConnectionDetails;
            var result = await pcd.PrinterConnector.GetPaperlessDailyReport();
            // If the printer supports the option, the saved flag follows the printer. If it does
            // not, the saved flag is forced to false. For example, supported and enabled with a
            // saved false leads to the saved flag being set to true.
            if (result.Supported && result.Enabled != pcd.DailyReportPaperless)
                await fiscalSettingsResolver.SetDailyReportPaperlessAsync(result.Enabled);
            if (!result.Supported && pcd.DailyReportPaperless)
                await fiscalSettingsResolver.SetDailyReportPaperlessAsync(false);
            // The form copy is set to the same effective value, true only when the option is both
            // supported and enabled.
            settings.PrinterConnectionDetails.DailyReportPaperless = result.Supported && result.Enabled;
            paperlessState = result;
        }
        catch (Exception ex)
        {
            // A null state marks the printer setting as unknown; silent suppresses only the
            // message, not this reset.
            paperlessState = null;
            if (!silent)
                err = "Nie udało się sprawdzić ustawienia raportu dobowego w drukarce: " + ex.Message;
        }
        finally
        {
            paperlessBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task CancelTransaction()
    {
        err = "";
        info = "";
        loading = true;
        overlayText = "Anulowanie transakcji...";
        await InvokeAsync(StateHasChanged);
        try
        {
            settings.PrinterConnectionDetails.SetPrinterConnector(_printerLogger);
            await settings.PrinterConnectionDetails.PrinterConnector.CancelTransaction();
            info = "Transakcja została anulowana.";
        }
        catch (NotImplementedException)
        {
            // NotImplementedException from the connector is treated as the operation being
            // unsupported for the configured printer type.
            err = "Anulowanie transakcji jest dostępne tylko dla drukarki Posnet.";
        }
        catch (Exception ex)
        {
            err = "Błąd anulowania transakcji: " + ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task GetTotalizerStatus()
    {
        err = "";
        info = "";
        // The old status is cleared before the read, so a failed read does not leave stale figures
        // on screen.
        totalizerStatus = null;
        loading = true;
        overlayText = "Pobieranie statusu totalizerów...";
        await InvokeAsync(StateHasChanged);
        try
        {
            settings.PrinterConnectionDetails.SetPrinterConnector(_printerLogger);
            totalizerStatus = await settings.PrinterConnectionDetails.PrinterConnector.GetTotalizerStatus();
            // Empty totalizers get their own message; otherwise the receipt and invoice counts are
            // reported.
            if (totalizerStatus.AreTotalizersEmpty)
                info = "Totalizery puste — brak sprzedaży od ostatniego raportu.";
            else
                info = $"Totalizery pobrane. Paragony: {totalizerStatus.ReceiptCount}, Faktury: {totalizerStatus.InvoiceCount}.";
        }
        catch (NotImplementedException)
        {
            err = "Odczyt totalizerów nie jest zaimplementowany dla tego protokołu drukarki.";
        }
        catch (Exception ex)
        {
            err = "Błąd pobierania totalizerów: " + ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Test łącza e-paragonu: sprawdza, czy drukarka łączy się z serwerem
    /// e-paragonów, i podaje czas nawiązania połączenia.
    /// </summary>
    private async Task TestEparagonConnection()
    {
        err = "";
        info = "";
        eparagonTestResult = null;
        loading = true;
        overlayText = "Testowanie łącza e-paragonu (może potrwać do ~2 min przy problemach z siecią)...";
        await InvokeAsync(StateHasChanged);
        try
        {
            settings.PrinterConnectionDetails.SetPrinterConnector(_printerLogger);
            eparagonTestResult = await settings.PrinterConnectionDetails.PrinterConnector.TestEparagonConnection();
            // ElapsedMs is converted to seconds and rounded to one decimal; for example, 1234 ms
            // shows as 1.2 s.
            info = eparagonTestResult.ConnectionOk
                ? $"Połączenie z serwerem e-paragonów nawiązane w {Math.Round(eparagonTestResult.ElapsedMs / 1000.0, 1)} s."
                : "Nie udało się nawiązać połączenia z serwerem e-paragonów — sprawdź sieć/łącze drukarki.";
        }
        catch (NotImplementedException)
        {
            err = "Test łącza e-paragonu jest dostępny tylko dla drukarki Posnet.";
        }
        catch (Exception ex)
        {
            err = "Błąd testu łącza e-paragonu: " + ex.Message;
        }
        finally
        {
            loading = false;
            overlayText = "";
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Lists receipt totalizers for rates A to G in order, skipping zero amounts; with no status it
    /// returns an empty list, so the view can always iterate it.
    /// </summary>
    private List<(string Rate, decimal Amount)> GetNonZeroReceiptTotalizers()
    {
        if (totalizerStatus == null)
            return new List<(string, decimal)>();
        var result = new List<(string, decimal)>();
        if (totalizerStatus.ReceiptTotalizerA != 0) result.Add(("Stawka A", totalizerStatus.ReceiptTotalizerA));
        if (totalizerStatus.ReceiptTotalizerB != 0) result.Add(("Stawka B", totalizerStatus.ReceiptTotalizerB));
        if (totalizerStatus.ReceiptTotalizerC != 0) result.Add(("Stawka C", totalizerStatus.ReceiptTotalizerC));
        if (totalizerStatus.ReceiptTotalizerD != 0) result.Add(("Stawka D", totalizerStatus.ReceiptTotalizerD));
        if (totalizerStatus.ReceiptTotalizerE != 0) result.Add(("Stawka E", totalizerStatus.ReceiptTotalizerE));
        if (totalizerStatus.ReceiptTotalizerF != 0) result.Add(("Stawka F", totalizerStatus.ReceiptTotalizerF));
        if (totalizerStatus.ReceiptTotalizerG != 0) result.Add(("Stawka G", totalizerStatus.ReceiptTotalizerG));
        return result;
    }

    /// <summary>
    /// Same filtering as the receipt version, applied to invoice totalizers.
    /// </summary>
    private List<(string Rate, decimal Amount)> GetNonZeroInvoiceTotalizers()
    {
        if (totalizerStatus == null)
            return new List<(string, decimal)>();
        var result = new List<(string, decimal)>();
        if (totalizerStatus.InvoiceTotalizerA != 0) result.Add(("Stawka A", totalizerStatus.InvoiceTotalizerA));
        if (totalizerStatus.InvoiceTotalizerB != 0) result.Add(("Stawka B", totalizerStatus.InvoiceTotalizerB));
        if (totalizerStatus.InvoiceTotalizerC != 0) result.Add(("Stawka C", totalizerStatus.InvoiceTotalizerC));
        if (totalizerStatus.InvoiceTotalizerD != 0) result.Add(("Stawka D", totalizerStatus.InvoiceTotalizerD));
        if (totalizerStatus.InvoiceTotalizerE != 0) result.Add(("Stawka E", totalizerStatus.InvoiceTotalizerE));
        if (totalizerStatus.InvoiceTotalizerF != 0) result.Add(("Stawka F", totalizerStatus.InvoiceTotalizerF));
        if (totalizerStatus.InvoiceTotalizerG != 0) result.Add(("Stawka G", totalizerStatus.InvoiceTotalizerG));
        return result;
    }

    /// <summary>
    /// Groups A to D are included when non-zero, while E to G are decided by
    /// TotalizerStatus.IsPtuRateActive instead of a zero check.
    /// </summary>
    private List<(string Group, decimal Rate)> GetPtuRates()
    {
        if (totalizerStatus == null)
            return new List<(string, decimal)>();
        var result = new List<(string, decimal)>();
        if (totalizerStatus.PtuRateA != 0) result.Add(("A", totalizerStatus.PtuRateA));
        if (totalizerStatus.PtuRateB != 0) result.Add(("B", totalizerStatus.PtuRateB));
        if (totalizerStatus.PtuRateC != 0) result.Add(("C", totalizerStatus.PtuRateC));
        if (totalizerStatus.PtuRateD != 0) result.Add(("D", totalizerStatus.PtuRateD));
        if (TotalizerStatus.IsPtuRateActive(totalizerStatus.PtuRateE)) result.Add(("E", totalizerStatus.PtuRateE));
        if (TotalizerStatus.IsPtuRateActive(totalizerStatus.PtuRateF)) result.Add(("F", totalizerStatus.PtuRateF));
        if (TotalizerStatus.IsPtuRateActive(totalizerStatus.PtuRateG)) result.Add(("G", totalizerStatus.PtuRateG));
        return result;
    }

    private async Task GetOMSData(bool showMessage = true)
    {
        // Without a token, any loaded OMS data is cleared and the method returns; showMessage
        // false makes this path silent.
        if (string.IsNullOrWhiteSpace(settings.TokenAPI))
        {
            omsConfigurationData = null;
            if (showMessage)
            {
                err = settings.ApplicationType == ApplicationType.Apilo
                    ? "Program nie jest połączony z Apilo. Kliknij „Połącz z Apilo” w ustawieniach."
                    : "Wpisz klucz dostępu do sklepu, żeby sprawdzić połączenie. " +
                      "Sam mail z ERP nie wymaga połączenia ze sklepem.";
            }
            return;
        }
        err = "";
        info = "";
        loading = true;
        try
        {
            // omsLoadVersion is incremented on every attempt that passes the token check, even if
            // the load then fails.
            omsLoadVersion++;
            // Persists the form settings first, then requests OMS details with the same settings
            // object.
            await fiscalSettingsResolver.SaveFiscalUserSettings(settings);
            omsConfigurationData = await fiscalSettingsResolver.GetOMSDetails(settings);
        }
        catch (Exception ex)
        {
            // The ?? "" keeps err a non-null string.
            err = ex.Message ?? "";
        }
        finally
        {
            loading = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task CheckSuspendedCount()
    {
        err = "";
        info = "";
        suspendedBusy = true;
        // A null list means not loaded, which differs from the empty list set after a successful
        // clear.
        suspendedList = null;
        await InvokeAsync(StateHasChanged);
        try
        {
            suspendedList = await fiscalSettingsResolver.GetSuspendedReceipts(settings, clearSuspendedFromDate);
        }
        catch (Exception ex)
        {
            err = "Nie udało się sprawdzić wstrzymanych paragonów: " + ex.Message;
        }
        finally
        {
            suspendedBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }
    private async Task ClearSuspended()
    {
        err = "";
        info = "";
        
        suspendedBusy = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // clearSuspendedFromDate limits the clear in the same way it limits
            // CheckSuspendedCount; n is the number the resolver reports as cleared.
            int n = await fiscalSettingsResolver.ClearSuspendedReceipts(settings, clearSuspendedFromDate);
            info = n > 0
             ? $"Zdjęto wstrzymanie z {n} paragonów — wrócą do kolejki i zostaną ponownie zafiskalizowane."
             : "Nie było wstrzymanych paragonów do wyczyszczenia.";
            // An empty list rather than null marks the suspended list as loaded and empty, and the
            // list panel is closed.
            suspendedList = new List<OmsReceiptRef>();
            showSuspendedList = false;
        }
        catch (Exception ex)
        {
            err = "Czyszczenie nie powiodło się: " + ex.Message;
        }
        finally
        {
            suspendedBusy = false;
            await InvokeAsync(StateHasChanged);
        }

    }

    private async Task CheckPendingCount()
    {
        err = "";
        info = "";
        resetBusy = true;
        // A null list marks pending receipts as not loaded while the request runs or after it
        // fails.
        pendingList = null;
        await InvokeAsync(StateHasChanged);
        try
        {
            pendingList = await fiscalSettingsResolver.GetPendingReceipts(settings);
        }
        catch (Exception ex)
        {
            err = "Nie udało się sprawdzić oczekujących paragonów: " + ex.Message;
        }
        finally
        {
            resetBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }

    private async Task MarkAllSuspended()
    {
        // Nothing happens unless a non-empty pending list is loaded. The browser confirm dialog is
        // called through JS interop and shows the loaded count; a cancel returns with no state
        // change.
        if (pendingList == null || pendingList.Count == 0) return;
        var confirm = await JSRuntime.InvokeAsync<bool>("confirm",
            $"Wstrzymać wszystkie oczekujące paragony ({pendingList.Count})? Znikną z kolejki fiskalizacji " +
            $"(zostaną w Sellasist jako wstrzymane — można je później przywrócić).");
        if (!confirm) return;

        err = "";
        info = "";
        resetBusy = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            // The resolver returns the number it actually marked, which is what the message
            // reports; it can differ from the count shown in the confirm dialog.
            int marked = await fiscalSettingsResolver.MarkAllReceiptsSuspended(settings);
            info = $"Wstrzymano {marked} paragonów — nie pójdą do fiskalizacji. Możesz je później przywrócić w sekcji ze wstrzymanymi paragonami powyżej.";
            // An empty list replaces the pending list after success, and the list panel is closed.
            pendingList = new List<OmsReceiptRef>();
            showPendingList = false;
        }
        catch (Exception ex)
        {
            err = "Operacja nie powiodła się: " + ex.Message;
        }
        finally
        {
            resetBusy = false;
            await InvokeAsync(StateHasChanged);
        }
    }
}
