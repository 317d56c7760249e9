using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;

namespace DriverSetup.App
{
    /// <summary>The plan's screens: the cards view, the detailed list, and the choices a plan row may need.</summary>
    internal sealed partial class SetupWindow : Form
    {
        /// <summary>The first button: removes a temporary address an interrupted run left behind, then scans.</summary>
        private async Task FindAndInstallAsync()
        {
            await RemoveLeftoverAliasAsync();
            await ScanAsync(false);
        }

        /// <summary>The cards view: every plan row and installed printer as a card, with its next step.</summary>
        private void ShowIdle()
        {
            _redraw = ShowIdle;
            _showingResults = false;
            _cardsTitle.Text = L.T("flow.may-in-da-san-sang");
            var notes = new List<string>();
            if (_updatedTo != null) notes.Add(L.F("flow.da-cap-nhat", _updatedTo));
            // The update notice is shown once and then cleared.
            _updatedTo = null;
            if (_cableShaky) notes.Add(L.T("flow.cap-usb-chap-chon"));
            if (UnknownCount > 0) notes.Add(L.F("flow.thiet-bi-chua-ro", UnknownCount));
            _cardsText.Text = string.Join(" ", notes);
            CardsNote(_cableShaky);
            RebuildCards();
            ShowOnly(_cardsPanel);
            SetButtons(L.T("flow.xong"), CloseAsync, L.T("flow.them-may-in"), MoreAsync);
            OfferUpdateLater();
            // A network result that arrived while the window was busy joins now.
            if (_lanArrived != null && IsHandleCreated) BeginInvoke(new Action(async delegate { await MergeLanIfIdleAsync(); }));
            if (_devicePending && IsHandleCreated)
            {
                _deviceTimer.Stop();
                _deviceTimer.Start();
            }
        }

        /// <summary>
        /// The detailed list: one row per plan entry in plan order (row i is _plan[i], its Tag the proposal),
        /// sure rows ticked; the ticked ready rows install from here.
        /// </summary>
        private void ShowPlan()
        {
            _redraw = RedrawPlan;
            _showingResults = false;
            _headline.Text = L.F("plan.tieu-de", _plan.Count);
            _message.Text = L.T("plan.y");
            _list.BeginUpdate();
            _list.Items.Clear();
            _list.Columns.Clear();
            _list.Groups.Clear();
            _list.CheckBoxes = true;
            _list.Columns.Add(L.T("may-in-thiet-bi"), S(210));
            _list.Columns.Add(L.T("plan.ket-noi"), S(130));
            _list.Columns.Add(L.T("plan.driver"), S(200));
            _list.Columns.Add(L.T("plan.tinh-trang"), S(300));
            _chosen.Clear();
            foreach (SetupProposal p in _plan)
            {
                // A device that gave no name shows as the cards show it.
                var item = new ListViewItem(StandaloneSetup.IsUnidentified(p.PrinterName) ? p.Address ?? L.T("flow.may-chua-bao-ten") : p.PrinterName) { Tag = p };
                item.SubItems.Add(ConnectionText(p));
                item.SubItems.Add(DriverText(p));
                item.SubItems.Add(StateText(p));
                item.ToolTipText = Describe(p);
                _list.Items.Add(item);
                // Checking raises ItemCheck, which adds the row to _chosen.
                item.Checked = p.Preselected && p.State == SetupState.Ready;
            }
            _list.EndUpdate();
            ShowListMode();
            SetButtons(L.T("flow.cai-ngay"), InstallAsync, L.T("plan.tuy-chon"), SelectedOptionsAsync, L.T("flow.quay-lai"),
                () => { ShowIdle(); return Task.CompletedTask; });
        }

        /// <summary>The options of the row the user selected in the list.</summary>
        private async Task SelectedOptionsAsync()
        {
            if (_list.SelectedItems.Count == 0 || !(_list.SelectedItems[0].Tag is SetupProposal p))
            {
                Inform(L.T("plan.chon-mot-dong"));
                return;
            }
            await ProposalOptionsAsync(p);
            if (_listPanel.Visible) RedrawPlan();
        }

        /// <summary>A USB printer that reported no name: the user says what kind it is, or types the model.</summary>
        private async Task PickKindAsync(SetupProposal proposal)
        {
            var kinds = new List<(string Text, string Model)>
            {
                (L.T("khong-ten.hoa-don-80"), "receipt printer 80mm"),
                (L.T("khong-ten.hoa-don-58"), "receipt printer 58mm"),
                (L.T("khong-ten.tem"), "label printer"),
                (L.T("khong-ten.van-phong"), "office printer"),
            };
            int pick = Ask(L.T("flow.chon-loai-may"), L.T("flow.chon-loai-may-y"),
                kinds.Select(k => k.Text).Concat(new[] { L.T("khong-ten.nhap-model"), L.T("flow.quay-lai") }).ToList());
            if (pick == kinds.Count) await TypedUsbModelAsync(proposal);
            else if (pick >= 0 && pick < kinds.Count) await InstallAsModelAsync(proposal, kinds[pick].Model);
        }

        /// <summary>The user picks the right model among the catalogue's close ones; its proposal replaces this one.</summary>
        private async Task ChangeModelForAsync(SetupProposal proposal)
        {
            var choices = proposal.Cloud.Choices;
            int pick = Ask(L.T("flow.chon-dung-model"), L.F("plan.chon-model-y", proposal.PrinterName),
                choices.Concat(new[] { L.T("flow.quay-lai") }).ToList());
            if (pick < 0 || pick >= choices.Count) return;
            CloudMatch match = null;
            bool unreachable = false;
            SetBusy(true);
            Status(L.T("khong-ten.dang-tim"));
            try
            {
                var hits = await DriverCloud.LookupAsync(CatalogBaseUrl,
                    new[] { new CloudQuery("chosen", choices[pick], new string[0], proposal.Connection) }, CancellationToken.None);
                hits.TryGetValue("chosen", out match);
            }
            catch (CommandException ex) { Log("Kho driver: " + ex.Message); unreachable = true; }
            finally { SetBusy(false); }
            if (unreachable) { Inform(L.T("flow.chua-ket-noi-kho"), null); return; }
            if (match == null) { Inform(L.F("khong-ten.chua-co", choices[pick]), null); return; }
            Log("Khách chọn model " + choices[pick] + " cho " + proposal.PrinterName + ".");
            var chosen = new SetupProposal(proposal.Kind, proposal.PrinterName, proposal.Connection, proposal.Address, proposal.PortName,
                null, new DriverCandidate(match.DisplayName, match.Vendor, match.Score, bundled: false), "cloud", null, proposal.Hint,
                match.Certain || match.IsGeneric ? SetupState.Ready : SetupState.Candidate, true, proposal.PortAddress, match);
            int at = _plan.IndexOf(proposal);
            if (at >= 0) _plan[at] = chosen;
            _chosen.Add(chosen);
        }

        /// <summary>Telemetry for one installed (or failed) plan row.</summary>
        private void RecordInstall(SetupProposal proposal, bool ok, string errorCode, TimeSpan took)
        {
            Telemetry.Record("install", new JObject
            {
                ["kind"] = proposal.Kind.ToString(),
                ["connection"] = proposal.Connection,
                ["source"] = proposal.DriverSource,
                ["driver"] = proposal.Driver?.Driver,
                ["ok"] = ok,
                ["error"] = errorCode,
                ["seconds"] = Math.Round(took.TotalSeconds, 1)
            });
        }
    }
}
