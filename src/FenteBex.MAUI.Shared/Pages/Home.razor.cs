/*
 * Holds the state of a Blazor component that answers both the root route and
 * "/ustawienia-klasyczne", so either address renders the same page with the same fields. Every
 * field starts false, null or zero, so a fresh page shows no modal, no loaded data and no results
 * until something sets them. Because the class implements IDisposable, Blazor calls Dispose when
 * the component leaves the render tree.
 */
using FenteBex.Printers.Models;
using CalmeZa.Shared.Baselinker.Models;
using Microsoft.AspNetCore.Components;
using System.Collections.Generic;
using FenteBex.MAUI.Shared.ExternalApi.Interfaces;
using FenteBex.MAUI.Shared.Components;
using FenteBex.MAUI.Shared.Services;
using MidaDex;
using FenteBex.Printers;
using BradeZo;
using Microsoft.AspNetCore.Components.Routing;
using BradeZo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace FenteBex.MAUI.Shared.Pages
{
    [Route("/ustawienia-klasyczne")]
    [Route("/")]
    public partial class Home : ComponentBase, IDisposable
    {
        /// <summary>
        /// Null until the shop data is loaded; every check reads non-null as "shop connected".
        /// </summary>
        private OMSConfigurationData? omsConfigurationData;

        private bool loading = false;
        private bool licenseValid = false;

        private bool hasUnsavedChanges = false;
        private bool showUnsavedModal = false;
        private bool showBackupSwitchModal = false;
        private bool backupSwitchPreviousValue = false;
        private bool focusBackupSwitchModal = false;

        private bool showPrinterCheck = false;
        /// <summary>
        /// Blazor only fills an ElementReference once the element has rendered, so it can't be used
        /// to focus the backup-switch modal before that render.
        /// </summary>
        private ElementReference backupSwitchModalRef;
        /// <summary>
        /// Null means no pause; stays null until the first read finds one.
        /// </summary>
        private Services.DailyReportPauseInfo? _pauseInfo;
        /// <summary>
        /// A LocationChangingContext stands for one pending navigation, and its PreventNavigation
        /// cancels only that attempt.
        /// </summary>
        private Microsoft.AspNetCore.Components.Routing.LocationChangingContext? navigationContext;
        private bool pendingReceiptsChecked = false;
        private bool erpDataLoaded = false;
        private TotalizerStatus? totalizerStatus;
        private EparagonConnectionTestResult? eparagonTestResult;
        private bool printerConnOk = false;
        private bool autoStartEnabled = false;
        private bool useBetaUpdate = false;
        private bool netConfigLoaded = false;
        private bool _classicLayout = false;

        private bool _healthRequested = false;
        private FiscalHealthStatus? _health;
        private string? _revealPending;
        /// <summary>
        /// A System.Threading.Timer runs its callback on a thread-pool thread, so any UI update
        /// from it must go through the component's InvokeAsync.
        /// </summary>
        private System.Threading.Timer? _healthTimer;

        private int _changeCount = 0;
        private int _discardVersion = 0;

        private bool _searchOpen = false;
        private int _searchIndex = 0;
        private bool sklepTokenVisible = false;
        private bool _licenseKeyEdit = false;
        private string? _licenseKeyBeforeEdit;
        private int _revealTries = 0;
        private OmsEReceiptFields? omsFieldsRef;
        private int omsLoadVersion = 0;
        private int erpLoadVersion = 0;
        private PaperlessDailyReportState? paperlessState;

        private List<OmsReceiptRef>? suspendedList;
        private bool suspendedBusy;
        private bool showSuspendedList = false;

        private List<OmsReceiptRef>? pendingList;
        private bool resetBusy;
        private bool showPendingList = false;

        private string? tokenBeforeApilo;

        private ApplicationType? lastApplicationType;

        private bool emailTestSending = false;
    }
}
