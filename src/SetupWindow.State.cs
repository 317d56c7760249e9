using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.App;
using SupportAgent.Core;

namespace DriverSetup.App
{
    /// <summary>The window's state between screens, and the steps its other parts call.</summary>
    internal sealed partial class SetupWindow : Form
    {
        /// <summary>The product's display name, the same text as the tray's name.</summary>
        private const string Brand = "Cài Máy In";

        /// <summary>The driver catalogue; the setting CAIMAYIN_CATALOG points it elsewhere.</summary>
        private static string CatalogBaseUrl
        {
            get { return Environment.GetEnvironmentVariable("CAIMAYIN_CATALOG") ?? "https://api.driver-catalog.example/api/drivers"; }
        }

        /// <summary>Network devices in the plan that gave no printer name.</summary>
        private int UnknownCount { get { return _plan.Count(p => p.Unidentified); } }

        // The four button slots, filled by SetButtons.
        private Func<Task> _onPrimary;
        private Func<Task> _onSecond;
        private Func<Task> _onThird;
        private Func<Task> _onFourth;

        private bool _busy;
        private PrinterArt _art;
        private ActivityPanel _activity;
        /// <summary>Draws the open screen again, after a language change.</summary>
        private Action _redraw;
        private bool _showingResults;
        /// <summary>The driver folder the user chose.</summary>
        private string _folder;
        private LanScanResult _lastLan;
        private HealthFacts _health;
        private List<string> _queuesSeen = new List<string>();
        /// <summary>Why the catalogue could not be asked; null when it answered.</summary>
        private string _cloudProblem;
        private JObject _survey;
        private PlanInputs _inputs;
        private bool _cableShaky;
        private JToken _usedPrinters;
        private bool _lanSearching;
        private int _fixesThisRun;
        private bool? _paperMediaOk;
        private int? _paperMargins;
        private string _paperError;
        private bool _paperConfirmed;
        private string _paperTurned;
        private string _paperTurns;
        private bool _stopRequested;
        private bool _guideDone;
        private bool _closing;
        private bool _askOpen;
        private bool _installRunning;
        private bool _devicePending;
        private bool _showOnboard;
        private SetupProposal _installingNow;
        private string _madeDefault;
        /// <summary>The paper guide on screen: printer, kind, title and instruction.</summary>
        private (string printer, PaperLoadKind kind, string title, string text)? _guide;
        private string _updatedTo;
        private LanScanResult _lanArrived;
        private readonly bool _preview;
        private bool _watchSetting;
        private UpdateDecision _pendingUpdate;
        private bool _askedWatchThisRun;

        /// <summary>Telemetry for one fix from a card; a fix that mended something counts for the close summary.</summary>
        private void RecordFix(InstalledPrinter printer, IEnumerable<string> codes, IEnumerable<string> fixedCodes,
                               IEnumerable<string> failedCodes, bool? printOk, bool general)
        {
            if (general ? printOk == true : fixedCodes.Any()) _fixesThisRun++;
            Telemetry.Record("fix", new JObject
            {
                ["codes"] = new JArray(codes), ["fixed"] = new JArray(fixedCodes), ["failed"] = new JArray(failedCodes),
                ["printOk"] = printOk, ["general"] = general, ["connection"] = Telemetry.ConnectionOf(printer.Port)
            });
        }

        /// <summary>The footer checkbox: watching on (the tray starts with Windows) or off.</summary>
        private void SetWatch(bool on)
        {
            if (on) WatchSetup.Enable(Log);
            else
            {
                WatchSetup.Disable(Log);
                Task.Run(() => AutoFixTask.Unregister(Log));
            }
            Telemetry.Record("watch", new JObject { ["on"] = on, ["choice"] = "box" });
            _watchSetting = true;
            _watchBox.Checked = WatchSetup.Enabled;
            _watchSetting = false;
        }
    }
}
