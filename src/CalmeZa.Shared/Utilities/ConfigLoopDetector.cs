/*
 * Checks a UserSettings object for status settings that would send orders round in a loop, and
 * returns ConfigLoopWarning entries instead of refusing the settings. Detect first builds two
 * lists of status ids: those that create or update ZK, and those that remove ZK. It then tests
 * each "status set afterwards" setting against those lists. Chains of ZkErpPriceRule entries are
 * walked by DetectZkErpPriceRuleLoops, and DetectPriceLoops adds price-level round trips. The
 * optional id-to-name maps only change message text, and a zero id means "not set" throughout.
 */
using CalmeZa.Shared.UserInfo;
using CalmeZa.Shared.UserInfo.SettingsEnums;

namespace CalmeZa.Shared.Utilities;

public static class ConfigLoopDetector
{
    /// <summary>
    /// Title and lead text are public so a caller can show them above the list that Detect returns;
    /// nothing in this class reads them.
    /// </summary>
    public const string AlertTitle = "Ta konfiguracja prowadzi do pętli i awarii integracji";

    public const string AlertLead = "Zamówienia będą bez końca krążyć między statusami, a integrator będzie w kółko powtarzał " +
                                    "te same operacje w Subiekcie i w OMS. Zapis nie jest blokowany, ale popraw te ustawienia, zanim uruchomisz integrację.";

    /// <summary>
    /// A longer public note for callers about the rule behind checks 1 and 2: the status set after
    /// ZK removal must not lead back to a removing status.
    /// </summary>
    public const string ZkRemovalLoopNote = "Po usunięciu ZK zamówienie nie może wrócić do statusu, który usuwa ZK — ani przez integrator " +
                                            "(pole „Status po usunięciu ZK”), ani przez akcję automatyczną w OMS. Przykład błędu: ZK usuwane na statusie „Anulowane”, a po usunięciu " +
                                            "zamówienie znowu trafia do „Anulowane”. Integrator będzie wtedy usuwał ZK w nieskończonej pętli, co prowadzi do awarii integracji. " +
                                            "Po usunięciu ZK ustaw inny status (np. „Anulowane – ZK usunięte”) i sprawdź akcje automatyczne w OMS.";

    /// <summary>
    /// Wykrywa pętle logiczne w zapisywanej konfiguracji. <paramref name="statuses"/> oraz
    /// <paramref name="series"/> to mapy Id → nazwa (opcjonalnie) — służą wyłącznie do czytelnego opisu.
    /// </summary>
    public static List<ConfigLoopWarning> Detect(
        UserSettings us,
        IReadOnlyDictionary<long, string> statuses = null,
        IReadOnlyDictionary<long, string> series = null)
    {
        // The result is never null, so a null settings object gives an empty list rather than an
        // exception.
        List<ConfigLoopWarning> warnings = new List<ConfigLoopWarning>();
        if (us == null)
            return warnings;

        // Builds status labels for messages. Zero prints as plain "0", a known non-blank name
        // gives "id: name" (status 5 named "Paid" gives "5: Paid"), and anything else prints the
        // bare id.
        string Status(long id)
        {
            if (id == 0)
                return "0";
            if (statuses != null && statuses.TryGetValue(id, out string name) && !string.IsNullOrWhiteSpace(name))
                return $"{id}: {name}";
            return id.ToString();
        }

        // Builds series labels the same way but without the zero special case, so a series 0 that
        // has a name in the map still shows as "0: name".
        string Serie(long id)
        {
            if (series != null && series.TryGetValue(id, out string name) && !string.IsNullOrWhiteSpace(name))
                return $"{id}: {name}";
            return id.ToString();
        }

        // Statusy, na których ZK jest tworzone lub aktualizowane.
        List<long> zkTriggers = new List<long>();
        // The main and additional statuses count as triggers only when the status-change creation
        // event is enabled, and zero entries are dropped. Duplicates may remain, which is harmless
        // because the list is only used with Contains.
        if (us.OMSZKCreationEvents != null && us.OMSZKCreationEvents.Contains(OMSZKCreationEvent.OrderStatusChange))
        {
            if (us.OMSZKCreateUpdateStatusId != 0)
                zkTriggers.Add(us.OMSZKCreateUpdateStatusId);
            if (us.OMSZKAdditionalCreateUpdateStatuses != null)
                zkTriggers.AddRange(us.OMSZKAdditionalCreateUpdateStatuses.Where(x => x != 0));
        }
        // Statuses that update ZK without changing status count as triggers whether or not any
        // creation event is set.
        if (us.OMSZKUpdateWithoutChangingStatus != null)
            zkTriggers.AddRange(us.OMSZKUpdateWithoutChangingStatus.Where(x => x != 0));

        // Statusy, na których ZK jest usuwane.
        List<long> zkRemoveTriggers = (us.OMSZKRemoveStatusId ?? new List<long>()).Where(x => x != 0).ToList();

        // 1. Usuwanie ZK: status zdejmuje ZK i jednocześnie jest ustawiany po usunięciu ZK.
        foreach (long id in zkRemoveTriggers.Where(x => us.OMSZKRemovedStatusId == x))
        {
            // This fires once for each removal entry equal to OMSZKRemovedStatusId, so an id
            // listed twice gives two warnings. An unset removed-status (0) never matches because
            // zeros were filtered out of the removal list.
            warnings.Add(new ConfigLoopWarning("Usuwanie ZK w kółko",
                $"Status {Status(id)} usuwa ZK i jednocześnie jest ustawiany po usunięciu ZK. Zamówienie wpadnie w pętlę: " +
                "usuń ZK → ustaw ten sam status → usuń ZK → ... Wskaż inny status po usunięciu albo wyczyść to pole.",
                ConfigLoopArea.Zk));
        }

        // 2. Usuwanie i tworzenie ZK na przemian: status po usunięciu ZK sam wyzwala tworzenie ZK.
        if (us.OMSZKRemovedStatusId != 0 && zkTriggers.Contains(us.OMSZKRemovedStatusId))
        {
            // Example: ZK removal at status 7 sets status 8, and status 8 is in the trigger list.
            // The order then alternates remove → create → remove.
            warnings.Add(new ConfigLoopWarning("Usuwanie i tworzenie ZK na przemian",
                $"Po usunięciu ZK ustawiany jest status {Status(us.OMSZKRemovedStatusId)}, na którym ZK jest od razu tworzone od nowa. " +
                "Zamówienie będzie krążyć: usuń → utwórz → ...",
                ConfigLoopArea.Zk));
        }

        // 3. Tworzenie ZK w kółko: status nadawany po poprawnym utworzeniu ZK sam wyzwala tworzenie/aktualizację ZK.
        if (us.ChangeStatusAfterZK && us.OMSChangeStatusAfterZKStatusId != 0 && zkTriggers.Contains(us.OMSChangeStatusAfterZKStatusId))
        {
            // Checks 3 and 3b apply only while ChangeStatusAfterZK is on. The same after-ZK status
            // can fire both if it appears in both lists.
            warnings.Add(new ConfigLoopWarning("Tworzenie ZK w kółko",
                $"Po poprawnym utworzeniu ZK ustawiany jest status {Status(us.OMSChangeStatusAfterZKStatusId)}, który sam wyzwala " +
                "tworzenie i aktualizację ZK. Każde zamówienie będzie aktualizowane bez końca.",
                ConfigLoopArea.Zk));
        }

        // 3b. ZK od razu usuwane: status po utworzeniu ZK sam je usuwa.
        if (us.ChangeStatusAfterZK && us.OMSChangeStatusAfterZKStatusId != 0 && zkRemoveTriggers.Contains(us.OMSChangeStatusAfterZKStatusId))
        {
            // Compares the after-ZK status with the removal list rather than the trigger list.
            warnings.Add(new ConfigLoopWarning("ZK kasowane zaraz po utworzeniu",
                $"Po utworzeniu ZK ustawiany jest status {Status(us.OMSChangeStatusAfterZKStatusId)}, na którym ZK jest usuwane. " +
                "Dokument zniknie od razu po powstaniu.",
                ConfigLoopArea.Zk));
        }

        // 4. Ten sam status tworzy i usuwa ZK.
        foreach (long id in zkRemoveTriggers.Where(zkTriggers.Contains))
        {
            // Reports the overlap of the two lists. It iterates the removal list, so a duplicated
            // removal id repeats the warning.
            warnings.Add(new ConfigLoopWarning("Status tworzy i usuwa ZK jednocześnie",
                $"Status {Status(id)} jest jednocześnie na liście tworzenia/aktualizacji ZK i na liście usuwania ZK. " +
                "O tym, co się stanie, zadecyduje kolejność zdarzeń — usuń go z jednej z list.",
                ConfigLoopArea.Zk));
        }

        // 5. Status oznacza ZK jako zrealizowane (bez dokumentu) i jednocześnie tworzy/aktualizuje ZK albo usuwa ZK.
        long completeWithoutDocStatusId = us.OMSZKCompleteWithoutDocStatusId;
        // A zero completion status disables all three sub-checks below.
        if (completeWithoutDocStatusId != 0)
        {
            if (zkRemoveTriggers.Contains(completeWithoutDocStatusId))
            {
                warnings.Add(new ConfigLoopWarning("Status realizuje i usuwa ZK jednocześnie",
                    $"Status {Status(completeWithoutDocStatusId)} oznacza ZK jako zrealizowane i jednocześnie jest na liście usuwania ZK. " +
                    "Wygra usuwanie — ZK zostanie skasowane, a nie zrealizowane. Usuń ten status z jednej z list.",
                    ConfigLoopArea.Zk));
            }

            if (zkTriggers.Contains(completeWithoutDocStatusId))
            {
                // This fires independently of the removal check above, so a status that is in all
                // three roles produces both warnings.
                warnings.Add(new ConfigLoopWarning("Status tworzy ZK i od razu je realizuje",
                    $"Status {Status(completeWithoutDocStatusId)} jest jednocześnie statusem tworzenia/aktualizacji ZK i statusem realizacji ZK bez dokumentu. " +
                    "Na tym statusie ZK nie zostanie utworzone ani zaktualizowane — integrator tylko je zrealizuje. Wskaż inny status w jednym z pól.",
                    ConfigLoopArea.Zk));
            }

            // The outer zero check already ensures that a match here is a real status and not two
            // unset fields.
            if (us.ChangeStatusAfterZK && us.OMSChangeStatusAfterZKStatusId == completeWithoutDocStatusId)
            {
                warnings.Add(new ConfigLoopWarning("ZK realizowane zaraz po utworzeniu",
                    $"Po utworzeniu ZK ustawiany jest status {Status(completeWithoutDocStatusId)}, na którym ZK jest oznaczane jako zrealizowane bez dokumentu. " +
                    "Rezerwacja towaru zostanie zwolniona od razu po powstaniu ZK.",
                    ConfigLoopArea.Zk));
            }
        }

        // 6. Status błędu tworzenia ZK sam wyzwala tworzenie ZK → nieskończona pętla prób.
        if (us.OMSMissingSkuNewStatus != 0 && zkTriggers.Contains(us.OMSMissingSkuNewStatus))
        {
            // The missing-SKU error status is checked without any flag, unlike the missing-stock
            // status below, which also needs NotInStockZK.
            warnings.Add(new ConfigLoopWarning("Błąd ZK ponawiany bez końca",
                $"Status błędu {Status(us.OMSMissingSkuNewStatus)} sam wyzwala tworzenie ZK — po nieudanej próbie zamówienie wróci do tej samej próby i znowu do błędu.",
                ConfigLoopArea.Zk));
        }
        if (us.NotInStockZK && us.OMSMissingStockNewStatus != 0 && zkTriggers.Contains(us.OMSMissingStockNewStatus))
        {
            warnings.Add(new ConfigLoopWarning("Brak stanu ponawiany bez końca",
                $"Status dla braku towaru {Status(us.OMSMissingStockNewStatus)} sam wyzwala tworzenie ZK — dopóki towaru nie ma na stanie, " +
                "zamówienie będzie krążyć między próbą a brakiem stanu.",
                ConfigLoopArea.Zk));
        }

        // 7. Faktura / dokument docelowy wyzwala ponowne tworzenie ZK.
        if (us.ChangeStatusAfterFS && us.OMSChangeStatusAfterFSStatusId != 0 && zkTriggers.Contains(us.OMSChangeStatusAfterFSStatusId))
        {
            // From here on, warnings go to the Dokumenty area instead of Zk, although most still
            // test against zkTriggers.
            warnings.Add(new ConfigLoopWarning("Po fakturze znowu ZK",
                $"Po wystawieniu dokumentu finansowego ustawiany jest status {Status(us.OMSChangeStatusAfterFSStatusId)}, który wyzwala " +
                "tworzenie i aktualizację ZK — zamówienie po fakturze dostanie nowe ZK.",
                ConfigLoopArea.Dokumenty));
        }
        // Both ids must be non-zero, so two empty fields are not treated as the same status.
        if (us.ChangeStatusAfterFS && us.OMSChangeStatusAfterFSStatusId != 0 && us.OMSInvoiceRemoveStatusId != 0 &&
            us.OMSChangeStatusAfterFSStatusId == us.OMSInvoiceRemoveStatusId)
        {
            warnings.Add(new ConfigLoopWarning("Faktura usuwana zaraz po wystawieniu",
                $"Status {Status(us.OMSChangeStatusAfterFSStatusId)} jest ustawiany po wystawieniu dokumentu i jednocześnie jest statusem usuwania faktury.",
                ConfigLoopArea.Dokumenty));
        }
        if (us.ChangeStatusAfterCorrect && us.OMSChangeStatusAfterCorrectStatusId != 0 && zkTriggers.Contains(us.OMSChangeStatusAfterCorrectStatusId))
        {
            // Mirrors the after-FS trigger check for the status set after a correction.
            warnings.Add(new ConfigLoopWarning("Po korekcie znowu ZK",
                $"Po wystawieniu korekty ustawiany jest status {Status(us.OMSChangeStatusAfterCorrectStatusId)}, który wyzwala " +
                "tworzenie i aktualizację ZK.",
                ConfigLoopArea.Dokumenty));
        }

        // 7b. Dokument z serii (mapowanie serii na status) wyzwala tworzenie/aktualizację ZK.
        Dictionary<long, long> successMap = ActiveSeriesMap(us.UseSeriesStatusMapping, us.SeriesIdToSuccessStatusId);
        // Both maps are empty unless UseSeriesStatusMapping is on, which silences every
        // series-based check below.
        Dictionary<long, long> errorMap = ActiveSeriesMap(us.UseSeriesStatusMapping, us.SeriesIdToErrorStatusId);
        // Document error statuses matter only when the missing-identifier handling includes
        // ChangeCallerStatus. Otherwise they become 0 and check 8 is skipped. The "== true" also
        // turns a null list into false.
        var errorInvoiceStatus = us.MissingProductIdentifierOtherDocuments?.Contains(MissingSKUHandlingEnum.ChangeCallerStatus) == true
            ? us.OMSMissingSkuOtherDocumentsNewStatus
            : 0;
        var errorInvoiceCorrectiveStatus = us.MissingProductIdentifierOtherDocuments?.Contains(MissingSKUHandlingEnum.ChangeCallerStatus) == true
            ? us.OMSMissingSkuCorrectiveInvoicesNewStatus
            : 0;
        // One warning is raised for each series whose success status is a ZK trigger.
        foreach ((long serieId, long statusId) in successMap.Where(p => zkTriggers.Contains(p.Value)))
        {
            warnings.Add(new ConfigLoopWarning("Po dokumencie z serii znowu ZK",
                $"Po wystawieniu dokumentu z serii {Serie(serieId)} ustawiany jest status {Status(statusId)}, który wyzwala " +
                "tworzenie i aktualizację ZK — zamówienie po dokumencie dostanie nowe ZK.",
                ConfigLoopArea.Dokumenty));
        }
        if (us.OMSInvoiceRemoveStatusId != 0)
        {
            // Lists each series whose mapped success status is the invoice-removal status. Map
            // values are always positive, so they can only match a set removal status.
            foreach ((long serieId, long statusId) in successMap.Where(p => p.Value == us.OMSInvoiceRemoveStatusId))
            {
                warnings.Add(new ConfigLoopWarning("Dokument z serii usuwany zaraz po wystawieniu",
                    $"Po wystawieniu dokumentu z serii {Serie(serieId)} ustawiany jest status {Status(statusId)}, który jednocześnie usuwa fakturę.",
                    ConfigLoopArea.Dokumenty));
            }
        }

        // 8. Status błędu wystawiania dokumentu sam wyzwala tworzenie/aktualizację ZK.
        if (errorInvoiceStatus != 0 && zkTriggers.Contains(errorInvoiceStatus))
        {
            // The invoice and receipt error status and the correction error status below use the
            // same title but different text.
            warnings.Add(new ConfigLoopWarning("Błąd dokumentu wraca do tworzenia ZK",
                $"Po błędzie faktury lub paragonu ustawiany jest status {Status(errorInvoiceStatus)}, który wyzwala tworzenie i aktualizację ZK — informacja o błędzie zniknie pod statusem nadanym po ZK. " +
                "Wskaż osobny status błędu.",
                ConfigLoopArea.Dokumenty));
        }

        if (errorInvoiceCorrectiveStatus != 0 && zkTriggers.Contains(errorInvoiceCorrectiveStatus))
        {
            warnings.Add(new ConfigLoopWarning("Błąd dokumentu wraca do tworzenia ZK",
                $"Po błędzie korekty ustawiany jest status {Status(errorInvoiceCorrectiveStatus)}, który wyzwala tworzenie i aktualizację ZK — informacja o błędzie zniknie pod statusem nadanym po ZK. " +
                "Wskaż osobny status błędu.",
                ConfigLoopArea.Dokumenty));
        }

        // Per-series error statuses come from errorMap, so they are only checked when series
        // mapping is on.
        foreach ((long serieId, long statusId) in errorMap.Where(p => zkTriggers.Contains(p.Value)))
        {
            warnings.Add(new ConfigLoopWarning("Błąd dokumentu wraca do tworzenia ZK",
                $"Po błędzie dokumentu z serii {Serie(serieId)} ustawiany jest status {Status(statusId)}, " +
                "który wyzwala tworzenie i aktualizację ZK — informacja o błędzie zniknie pod statusem nadanym po ZK. " +
                "Wskaż osobny status błędu.",
                ConfigLoopArea.Dokumenty));
        }

        // 9. Seria „nie usuwaj ZK” — usuwanie kłóci się z mapowaniem na status usuwający ZK.
        if (us.DontRemoveZkForSeries != null)
        {
            // Distinct stops repeated series ids from giving repeated warnings. The status set
            // after the document is the series mapping if one exists. Otherwise it is the global
            // after-FS status when ChangeStatusAfterFS is on, else 0, which skips the check.
            // Example: series 3 mapped to status 12, with 12 in the removal list, warns even when
            // the global after-FS status is different.
            foreach (long serieId in us.DontRemoveZkForSeries.Distinct())
            {
                long effectiveStatus = successMap.TryGetValue(serieId, out long s)
                    ? s
                    : (us.ChangeStatusAfterFS ? us.OMSChangeStatusAfterFSStatusId : 0);
                if (effectiveStatus != 0 && zkRemoveTriggers.Contains(effectiveStatus))
                {
                    warnings.Add(new ConfigLoopWarning("ZK serii z rezerwacją kasowane po dokumencie",
                        $"Dla serii {Serie(serieId)} ZK ma zostać po wystawieniu dokumentu, ale ustawiany po dokumencie " +
                        $"status {Status(effectiveStatus)} usuwa ZK.",
                        ConfigLoopArea.Dokumenty));
                }
            }
        }

        // 10. Status po korekcie usuwa fakturę.
        if (us.ChangeStatusAfterCorrect && us.OMSChangeStatusAfterCorrectStatusId != 0 && us.OMSInvoiceRemoveStatusId != 0 &&
            us.OMSChangeStatusAfterCorrectStatusId == us.OMSInvoiceRemoveStatusId)
        {
            // As in check 7, both ids must be non-zero before equality counts.
            warnings.Add(new ConfigLoopWarning("Faktura usuwana zaraz po korekcie",
                $"Po wystawieniu korekty ustawiany jest status {Status(us.OMSChangeStatusAfterCorrectStatusId)}, który jednocześnie usuwa fakturę — " +
                "korekta straci dokument, do którego się odnosi.",
                ConfigLoopArea.Dokumenty));
        }

        // 11. ZK utworzone w sklepie na podstawie ZK z Subiekta wraca do obszaru, w którym jest tworzone/usuwane ZK.
        if (us.SendZkToOms && us.CreateZkInOmsStatusId != 0 && zkTriggers.Contains(us.CreateZkInOmsStatusId))
        {
            // Checks 11 apply only with SendZkToOms on and a non-zero status for orders created in
            // the shop. One status can hit both the trigger and the removal check.
            warnings.Add(new ConfigLoopWarning("ZK wysłane do sklepu wraca do aktualizacji",
                $"Zamówienia zakładane w sklepie na podstawie ZK z Subiekta dostają status {Status(us.CreateZkInOmsStatusId)}, który wyzwala " +
                "tworzenie i aktualizację ZK — integrator nadpisze to samo ZK danymi ze sklepu albo założy drugie.",
                ConfigLoopArea.Zk));
        }
        if (us.SendZkToOms && us.CreateZkInOmsStatusId != 0 && zkRemoveTriggers.Contains(us.CreateZkInOmsStatusId))
        {
            warnings.Add(new ConfigLoopWarning("ZK wysłane do sklepu od razu kasowane",
                $"Zamówienia zakładane w sklepie na podstawie ZK z Subiekta dostają status {Status(us.CreateZkInOmsStatusId)}, na którym ZK jest usuwane — " +
                "ZK zniknie zaraz po wysłaniu.",
                ConfigLoopArea.Zk));
        }

        // 12. Flaga w Subiekcie ustawia w sklepie status, który wyzwala ZK.
        if (us.ScanFlagChanges && us.ChangeStatusBasedOnFlagSettings != null)
        {
            // Entries that are null, or that have a zero flag id or zero target status, are
            // skipped. Each remaining flag whose target status is a trigger gets its own warning,
            // labelled by the raw flag id.
            foreach (ChangeStatusBasedOnFlagSettings flag in us.ChangeStatusBasedOnFlagSettings.Where(f =>
                         f != null && f.ChangeStatusInOMSFlagId != 0 && f.ChangeStatusInOMSFromFlagStatusId != 0 &&
                         zkTriggers.Contains(f.ChangeStatusInOMSFromFlagStatusId)))
            {
                warnings.Add(new ConfigLoopWarning("Flaga w Subiekcie wraca do tworzenia ZK",
                    $"Flaga {flag.ChangeStatusInOMSFlagId} w Subiekcie ustawia w sklepie status {Status(flag.ChangeStatusInOMSFromFlagStatusId)}, " +
                    "który wyzwala tworzenie i aktualizację ZK — po oznaczeniu dokumentu flagą integrator nadpisze ZK danymi ze sklepu " +
                    "(a przy fakturach założy nowe ZK).",
                    ConfigLoopArea.Zk));
            }
        }

        // The rule-chain checks append to the same list and reuse the Status labeller. The price
        // checks that follow do not depend on the ZK lists.
        DetectZkErpPriceRuleLoops(us, warnings, zkTriggers, zkRemoveTriggers, Status);
        warnings.AddRange(DetectPriceLoops(us));

        return warnings;
    }

    /// <summary>
    /// Łańcuch reguł „ZK z cenami z Subiekta” przestawiający zamówienie po kolei wpada w pętlę:
    /// status → status po ZK → … → ponownie status.
    /// </summary>
    private static void DetectZkErpPriceRuleLoops(
        UserSettings us,
        List<ConfigLoopWarning> w,
        List<long> zkTriggers,
        List<long> zkRemoveTriggers,
        Func<long, string> statusLabel)
    {
        // A null rule list produces no warnings.
        if (us.OMSStatusToZkErpPriceRules == null)
            return;

        // A rule is active only if its StatusId is positive and it is the same instance that
        // FindRule returns for that status. Other rules sharing the status are ignored.
        List<ZkErpPriceRule> active = us.OMSStatusToZkErpPriceRules
            .Where(r => r != null && r.StatusId > 0 && ReferenceEquals(ZkErpPricing.FindRule(us, r.StatusId), r))
            .ToList();
        if (active.Count == 0)
            return;

        // A cycle is keyed by its member ids, sorted and comma-joined, so one loop reached from
        // different start rules is reported once. Example: rules 4→6 and 6→4 give the key "4,6"
        // from either start.
        var seenCycles = new HashSet<string>();
        foreach (ZkErpPriceRule start in active)
        {
            // A rule with no after-status cannot start a chain or clash with the ZK lists.
            if (start.StatusAfterId <= 0)
                continue;

            // A rule pointing to its own status is reported at once. The continue skips both the
            // chain walk and the trigger and removal checks further down for this rule.
            if (start.StatusAfterId == start.StatusId)
            {
                w.Add(new ConfigLoopWarning("ZK z cenami z Subiekta w kółko",
                    $"Status {statusLabel(start.StatusId)} tworzy ZK z cenami z Subiekta i jednocześnie jest ustawiany po utworzeniu tego ZK. " +
                    "Zamówienie wpadnie w pętlę: utwórz ZK → ustaw ten sam status → utwórz ZK → ... " +
                    "Wskaż inny status po utworzeniu ZK.",
                    ConfigLoopArea.Zk));
                continue;
            }

            var chain = new List<long> { start.StatusId };
            ZkErpPriceRule rule = start;
            // The walk follows StatusAfterId through FindRule, and the guard limits it to
            // active.Count steps so it always ends.
            for (int guard = 0; guard < active.Count; guard++)
            {
                long next = rule.StatusAfterId;
                if (next <= 0)
                    break;

                // Reaching any earlier status in the chain closes a cycle. Only the part from that
                // status's first position counts, so the chain 2→4→6→4 reports the cycle 4,6 and
                // leaves out the lead-in 2.
                int loopStart = chain.IndexOf(next);
                if (loopStart >= 0)
                {
                    var cycle = chain.Skip(loopStart).ToList();
                    // One-status cycles (a later rule pointing at itself) stop the walk without a
                    // message, and so does a cycle already reported.
                    if (cycle.Count <= 1 || !seenCycles.Add(string.Join(",", cycle.OrderBy(x => x))))
                        break;

                    // The path repeats the closing status at the end, for example "4 → 6 → 4".
                    string path = string.Join(" → ", cycle.Append(next).Select(statusLabel));
                    w.Add(new ConfigLoopWarning("ZK z cenami z Subiekta w kółko",
                        $"Reguły ZK z cenami z Subiekta przestawiają zamówienie po kolei: {path}. " +
                        "Każdy z tych statusów znowu tworzy ZK, więc zamówienie będzie krążyć bez końca. Przerwij łańcuch w jednej z reguł.",
                        ConfigLoopArea.Zk));
                    break;
                }

                // A status with no rule ends the chain, because no rule moves the order any
                // further.
                ZkErpPriceRule nextRule = ZkErpPricing.FindRule(us, next);
                if (nextRule == null)
                    break;

                chain.Add(next);
                rule = nextRule;
            }

            // These checks look only at the immediate after-status, and only when no active price
            // rule handles it. Statuses that do have a rule are covered by the chain walk.
            if (ZkErpPricing.FindRule(us, start.StatusAfterId) == null)
            {
                if (zkTriggers.Contains(start.StatusAfterId))
                {
                    w.Add(new ConfigLoopWarning("Ceny z Subiekta od razu nadpisane",
                        $"Po utworzeniu ZK z cenami z Subiekta (status {statusLabel(start.StatusId)}) ustawiany jest status {statusLabel(start.StatusAfterId)}, " +
                        "który aktualizuje ZK cenami ze sklepu. Ceny z Subiekta zostaną od razu nadpisane — wskaż inny status po utworzeniu ZK.",
                        ConfigLoopArea.Zk));
                }

                if (zkRemoveTriggers.Contains(start.StatusAfterId))
                {
                    // Uses the same title as check 3b, but names the starting rule's status.
                    w.Add(new ConfigLoopWarning("ZK kasowane zaraz po utworzeniu",
                        $"Po utworzeniu ZK z cenami z Subiekta (status {statusLabel(start.StatusId)}) ustawiany jest status {statusLabel(start.StatusAfterId)}, " +
                        "na którym ZK jest usuwane. Dokument zniknie od razu po powstaniu.",
                        ConfigLoopArea.Zk));
                }
            }
        }
    }

    /// <summary>Mapa serie → status po dokumencie (ignoruje serie nieliczbowe i status mniejszy lub równy 0).</summary>
    private static Dictionary<long, long> ActiveSeriesMap(bool enabled, Dictionary<string, long> map)
    {
        // Returns an empty map when mapping is off or the map is null, so callers never need a
        // null check.
        var result = new Dictionary<long, long>();
        if (!enabled || map == null)
            return result;

        foreach ((string serieRaw, long statusId) in map)
        {
            // Non-positive statuses count as unmapped.
            if (statusId <= 0)
                continue;
            // Keys are strings, so non-numeric series are skipped. If two keys parse to the same
            // number (such as "7" and "07"), the one enumerated later wins.
            if (long.TryParse(serieRaw, out long serieId))
                result[serieId] = statusId;
        }

        return result;
    }

    /// <summary>Ostrzeżenia o pętlach cenowych nie związane z sekcją ZK (ta ma swoją, rozbudowaną walidację).</summary>
    public static List<ConfigLoopWarning> DetectPriceLoops(UserSettings us)
    {
        List<ConfigLoopWarning> warnings = new List<ConfigLoopWarning>();
        // Every check compares against OmsPriceToSgtPriceId. A null settings object or a level of
        // 0 returns an empty list.
        int priceLevel = us?.OmsPriceToSgtPriceId ?? 0;
        if (us == null || priceLevel == 0)
            return warnings;

        // Warns when the same price level is both DefaultSgtPriceId and the level taken from the
        // shop while UpdatePricesInOms is on.
        if (us.UpdatePricesInOms && us.DefaultSgtPriceId == priceLevel)
        {
            warnings.Add(new ConfigLoopWarning("Cena krąży między Subiektem a sklepem",
                $"Poziom cenowy {priceLevel} jest wysyłany do sklepu jako cena sprzedaży i jednocześnie pobierany ze sklepu do Subiekta. " +
                "Zostaw jeden kierunek: albo cennik do sklepu, albo cena ze sklepu do Subiekta.",
                ConfigLoopArea.Ceny));
        }

        // The purchase-price clash applies only when the purchase price comes from the
        // SgtPurchasePriceId level, not from the average buying price or the last goods-receiving
        // price.
        if (us.UpdatePurchasePricesInOms &&
            !us.SgtPurchasePriceFromAvgBuyingPrice &&
            !us.SgtPurchasePriceFromLastGoodsReceivingPrice &&
            us.SgtPurchasePriceId == priceLevel)
        {
            warnings.Add(new ConfigLoopWarning("Cena zakupu krąży między Subiektem a sklepem",
                $"Poziom cenowy {priceLevel} jest wysyłany do sklepu jako cena zakupu i jednocześnie nadpisywany ceną sprzedaży ze sklepu.",
                ConfigLoopArea.Ceny));
        }

        if (us.UpdatePriceFieldsInOms)
        {
            // The ten field ids are indexed from 1: level 3 reads priceFields[2], which is
            // OMSPrice3Id.
            string[] priceFields = { us.OMSPrice1Id, us.OMSPrice2Id, us.OMSPrice3Id, us.OMSPrice4Id, us.OMSPrice5Id,
                us.OMSPrice6Id, us.OMSPrice7Id, us.OMSPrice8Id, us.OMSPrice9Id, us.OMSPrice10Id };
            // The range test keeps the index in bounds for levels outside 1–10. An empty field id
            // means that level is not sent, so there is no clash.
            if (priceLevel is >= 1 and <= 10 && !string.IsNullOrEmpty(priceFields[priceLevel - 1]))
            {
                warnings.Add(new ConfigLoopWarning("Cena krąży przez pole cenowe sklepu",
                    $"Poziom cenowy {priceLevel} jest wysyłany do sklepu jako dodatkowe pole cenowe i jednocześnie nadpisywany ceną sprzedaży ze sklepu.",
                    ConfigLoopArea.Ceny));
            }
        }

        return warnings;
    }
}
