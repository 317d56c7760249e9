/*
 * Handles the network side of printer setup. When a printer is found on the local network, it is
 * added to the survey, its driver is looked up and the plan is rebuilt. When the POS machine sees
 * no printer, the code borrows an address on another subnet as a temporary alias on the wired
 * adapter, probes that subnet, and can send the printer a command to move to a free local address.
 * Any print queues that pointed at the old address are then repointed. The AliasMarker file
 * records the adapter index and alias, so a killed run can be cleaned up on the next start. Small
 * prompt helpers for IP, label size, text and folder input follow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;

namespace DriverSetup.App
{
    internal sealed partial class SetupWindow : Form
    {
        /// <summary>
        /// Needs _survey and _inputs from an earlier scan. When AddLanPrinters reports zero added,
        /// the user is told and nothing else changes. Otherwise the driver catalog is queried for
        /// just this printer, the plan is rebuilt, and the printer is installed at once or shown
        /// selected in the list.
        /// </summary>
        async Task AddFoundAsync(LanFound found, List<string> used)
        {
            if (_survey == null || _inputs == null) return;
            if (StandaloneSetup.AddLanPrinters(_survey, new[] { found }, used) == 0)
            { Inform(L.F("may-in-o-da-co-trong", found.Address)); return; }
            // The newly added candidate is taken as the last entry of the candidates array. Its
            // name is the key used for the catalog query and for finding the printer in the new
            // plan.
            var printers = (JArray)_survey["candidates"];
            var candidate = printers.Last as JObject;
            var name = candidate?["name"]?.ToString();

            // Hỏi riêng kho driver cho đúng máy mới, gộp với kết quả đã có.
            var qs = StandaloneSetup.CloudQueries(_survey);
            // When no query key matches the name, the catalog lookup is skipped and the replan
            // uses the catalog results already held.
            var q = qs.FirstOrDefault(x => x.Key == name);
            if (q != null)
                try
                {
                    var added = await DriverCloud.LookupAsync(CatalogBaseUrl, new[] { q });
                    // The lookup runs before the copy, so a CommandException leaves _inputs.Cloud
                    // as it was. On success, keys returned by the lookup replace matching keys and
                    // all other entries are kept.
                    var merged = _inputs.Cloud.ToDictionary(p => p.Key, p => p.Value);
                    foreach (var kv in added) merged[kv.Key] = kv.Value;
                    _inputs.Cloud = merged;
                }
                catch (CommandException e) { Log("Kho driver: " + e.Message); }

            _plan = await ReplanAsync();
            // With the list hidden, the new printer is installed at once only if the plan marks it
            // Ready; otherwise the window returns to idle.
            if (!_listPanel.Visible)
            {
                // Danh sách chưa hiện: cài luôn máy vừa tìm thấy nếu cài được.
                var only = _plan.FirstOrDefault(p => p.PrinterName == name);
                if (only != null && only.State == SetupState.Ready)
                    await InstallListAsync(new List<SetupProposal> { only });
                else
                    ShowIdle();
                return;
            }
            ShowPlan();
            // The plan index is used as the list row index, so this relies on ShowPlan adding one
            // row per plan entry in order. The bounds check skips selection when the index falls
            // outside the list.
            var at = _plan.FindIndex(p => p.PrinterName == name);
            if (at >= 0 && at < _list.Items.Count)
            {
                _list.Items[at].Selected = true;
                _list.Items[at].EnsureVisible();
                // Every match is selected and scrolled into view, but only a Ready entry is also
                // ticked for install.
                if (_plan[at].State == SetupState.Ready) _list.Items[at].Checked = true;
            }
        }

        /// <summary>Gỡ địa chỉ tạm còn sót từ lần trước nếu tiến trình bị diệt giữa chừng.</summary>
        async Task RemoveLeftoverAliasAsync()
        {
            // The marker holds "<adapter index> <address>", as written by SearchOffSubnetAsync.
            // Malformed contents skip the removal but still delete the marker. If the removal
            // throws, the delete is not reached, so the marker stays and is retried on a later
            // start.
            try
            {
                if (!File.Exists(AliasMarker)) return;
                var parts = File.ReadAllText(AliasMarker).Trim().Split(' ');
                if (parts.Length == 2 && int.TryParse(parts[0], out var index))
                    await _handlers.RemoveTemporaryAddressAsync(index, parts[1]);
                File.Delete(AliasMarker);
                Log("Đã gỡ địa chỉ mạng tạm còn sót từ lần trước.");
            }
            catch (Exception e) { Log("Gỡ địa chỉ mạng tạm còn sót lỗi: " + e.Message); }
        }

        // ================================================================
        //  TÌM MÁY IN MẠNG KHI POS KHÔNG THẤY
        // ================================================================

        async Task FindFactoryPrinterAsync()
        {
            // Runs a scan first when no survey exists yet, and gives up if the scan still leaves
            // either field null.
            if (_survey == null || _inputs == null) { await ScanAsync(false); if (_survey == null || _inputs == null) return; }
            var wired = await _handlers.ReadWiredAdapterAsync();
            if (wired == null) { Inform(L.T("may-tinh-chua-noi-mang-day")); return; }
            var own = OwnAddresses(wired);

            // Địa chỉ cố định cũ mà hàng in đang trỏ tới nhưng nằm ngoài mạng
            // hiện tại: thử dải của chúng trước, rồi tới các dải thường gặp.
            var oldHosts = PosNetSet.OldFixedHosts(UsedHosts(_usedPrinters), own);
            // Each old fixed host becomes a target that pairs its subnet prefix with the host
            // itself, so that host is probed directly. Common subnets are appended only when their
            // prefix is not already present, and they carry a null host. Prefixes end with a dot,
            // since host numbers are appended to them below.
            var targets = oldHosts.Select(h => (subnet: PosNetSet.SubnetOf(h), near: h)).ToList();
            targets.AddRange(PosNetSet.SubnetsToTry(own)
                .Where(s => targets.All(t => t.subnet != s))
                .Select(s => (subnet: s, near: (string)null)));

            var question = oldHosts.Count > 0
                ? L.F("may-in-ip-co-dinh-cu", string.Join(", ", oldHosts), LocalHint())
                : L.F("may-in-mang-moi-thuong-con", LocalHint());
            // Only the first button (index 0) continues. Any other answer, including closing the
            // dialog, stops here.
            if (Ask(L.T("tim-may-in-mang-moi-cam"), question,
                    new[] { L.T("tim-ngay"), L.T("de-sau") }) != 0) return;
            // The last argument records in telemetry whether the search was driven by old queue
            // addresses or by the common-subnet list.
            await SearchOffSubnetAsync(wired, targets, oldHosts.Count > 0 ? "old-queue" : "factory");
        }

        /// <summary>
        /// Collects the keys of up to three local networks plus the wired adapter's own address.
        /// These are the addresses the off-subnet helpers measure against.
        /// </summary>
        static List<string> OwnAddresses(WiredAdapter wired)
        {
            var own = PosPrinterScan.LocalNetworks(3).Select(n => n.Key).ToList();
            if (wired != null) own.Add(wired.Address);
            return own;
        }

        /// <summary>
        /// Targets are tried in order, and the search stops at the first subnet where any printer
        /// answers. A non-ESC/POS printer only gets its web page offered. An ESC/POS printer can be
        /// moved to a free local address, after which its queues are repointed or it is added as a
        /// new printer. The finally block removes any alias still held and records the report, even
        /// after an early return.
        /// </summary>
        async Task SearchOffSubnetAsync(WiredAdapter wired,
                                        List<(string subnet, string near)> targets, string how)
        {
            _activity.Title = L.T("dang-tim-may-in-con-ip");
            _activity.Progress = null;
            SetBusy(true);
            string alias = null, aliasProblem = null;
            var found = new List<LanFound>();
            // The report fields are set as each stage succeeds, so the telemetry shows how far the
            // run got.
            var report = new JObject { ["how"] = how, ["tried"] = targets.Count,
                                       ["found"] = false, ["moved"] = false, ["repointed"] = 0 };
            try
            {
                foreach (var target in targets)
                {
                    // With a known old host, the alias is chosen near that host; otherwise it is
                    // chosen for the subnet as a whole.
                    var borrow = target.near != null
                        ? PosNetSet.AliasNear(target.near)
                        : PosNetSet.AliasFor(target.subnet);
                    Status(L.F("dang-thu-mang-x", target.subnet));
                    // A CommandException while adding the alias ends the whole loop. The saved
                    // aliasProblem is shown only in the not-found message below.
                    try
                    {
                        // The marker is written before the alias is added. If the process dies
                        // after the address exists, RemoveLeftoverAliasAsync can still remove it.
                        Directory.CreateDirectory(Path.GetDirectoryName(AliasMarker));
                        File.WriteAllText(AliasMarker, wired.Index + " " + borrow);
                        await _handlers.AddTemporaryAddressAsync(wired.Index, borrow);
                        alias = borrow;
                    }
                    catch (CommandException e) { aliasProblem = Err(e); Log("Thêm địa chỉ tạm " + borrow + " lỗi: " + e.Message); break; }
                    await Task.Delay(1500);
                    if (target.near != null)
                    {
                        var near = await PosPrinterScan.ProbeHostAsync(target.near, CancellationToken.None);
                        if (near != null) found.Add(near);
                    }
                    // The full sweep runs only if the old host gave nothing. It covers hosts 1–254
                    // of the prefix, leaving out the borrowed alias and the host already probed.
                    // Only the first 8 hosts with the port open are probed.
                    if (found.Count == 0)
                    {
                        var open = await PosPrinterScan.OpenOnAsync(
                                Enumerable.Range(1, 254).Select(h => target.subnet + h).Where(h => h != borrow && h != target.near), 9100,
                                CancellationToken.None);
                        foreach (var host in open.Take(8))
                        {
                            var got = await PosPrinterScan.ProbeHostAsync(host, CancellationToken.None);
                            if (got != null) found.Add(got);
                        }
                    }
                    Log("Mạng " + target.subnet + "x: " + (found.Count == 0 ? "không có máy in."
                        : string.Join(", ", found.Select(f => f.Address
                            + (f.Name != null ? " " + f.Name : f.EscPos ? " (máy in hóa đơn)" : string.Empty)))));
                    // On success the loop breaks before removal, so the alias stays for the steps
                    // below that still reach the printer at its old address. Otherwise the alias
                    // is dropped before the next subnet is tried.
                    if (found.Count > 0) break;
                    await RemoveAliasAsync(wired.Index, alias);
                    alias = null;
                }
                // The message shows either the alias error or the targets tried, each as its old
                // host or as its prefix followed by "x".
                if (found.Count == 0)
                {
                    SetBusy(false);
                    Inform(aliasProblem != null
                        ? L.F("windows-chua-cho-them-dia-chi", aliasProblem)
                        : L.F("khong-thay-may-in-nao-o", string.Join(", ", targets.Select(t => t.near ?? t.subnet + "x"))));
                    return;
                }
                report["found"] = true;
                // A printer that speaks ESC/POS is preferred over the first one found. Only such a
                // printer goes on to the move-by-command path.
                var printer = found.FirstOrDefault(f => f.EscPos) ?? found[0];
                report["escpos"] = printer.EscPos;
                // No move command is sent here. The alias is removed only after the second
                // question, so the printer's web page stays reachable while the user changes its
                // address there. If the user declines the first question, the finally block
                // removes the alias.
                if (!printer.EscPos)
                {
                    SetBusy(false);
                    if (Ask(L.T("doi-ip-tren-trang-may-in"),
                            L.F("thay-may-in-khac-mang-mo-trang", printer.Name ?? string.Empty, printer.Address, LocalHint()),
                            new[] { L.T("mo-trang-quan-ly-may-in"), L.T("de-sau") }) == 0)
                    {
                        try { Process.Start(new ProcessStartInfo(
                                  "http://" + printer.Address + "/") { UseShellExecute = true }); }
                        catch (Exception e) { Log("Mở trang quản lý máy in lỗi: " + e.Message); }
                        var answer = Ask(L.T("doi-ip-tren-trang-may-in"),
                            L.F("doi-ip-xong-chua", printer.Address, LocalHint()), new[] { L.T("doi-xong-quet-lai"), L.T("de-sau") });
                        await RemoveAliasAsync(wired.Index, alias);
                        alias = null;
                        if (answer == 0) await ScanAsync(false);
                    }
                    return;
                }

                // Chọn chỗ trống dựa trên các địa chỉ đã dùng và bảng ARP,
                // thử tối đa 10 chỗ.
                Status(L.T("dang-chon-dia-chi-trong-cho"));
                // Addresses already used by queues plus hosts seen in the ARP table are treated as
                // taken.
                var busy = UsedHosts(_usedPrinters);
                busy.AddRange(await _handlers.ReadArpHostsAsync());
                string moveTo = null;
                // Picks at most 10 candidates. Each one that answers is added to busy before the
                // next pick, and a null pick ends the search.
                for (var tried = 0; tried < 10; tried++)
                {
                    var pick = PosNetSet.PickFreeAddress(wired.Address, busy);
                    if (pick == null) break;
                    if (await AnswersAsync(pick)) { busy.Add(pick); continue; }
                    moveTo = pick;
                    break;
                }
                if (moveTo == null)
                {
                    SetBusy(false);
                    Inform(L.F("khong-tim-duoc-dia-chi-trong", LocalHint()));
                    return;
                }
                SetBusy(false);
                if (Ask(L.T("doi-ip-may-in"),
                        L.F("may-in-dang-o-ip-khac", printer.Name ?? L.T("hoa-don"), printer.Address, moveTo),
                        new[] { L.T("doi-ngay"), L.T("de-sau") }) != 0) return;

                SetBusy(true);
                Status(L.T("dang-gui-lenh-doi-ip-cho"));
                var oldAddress = printer.Address;
                // The alias is removed right after the send, whether it succeeded or not, because
                // the printer is expected to come back at moveTo.
                var sent = await PosNetSet.SendSetIpAsync(oldAddress, moveTo);
                Log("Đổi IP máy in " + oldAddress + " → " + moveTo + ": " + (sent ? "đã gửi lệnh." : "không gửi được."));
                await RemoveAliasAsync(wired.Index, alias);
                alias = null;
                if (!sent)
                {
                    SetBusy(false);
                    Inform(L.F("chua-gui-duoc-lenh-doi-ip", oldAddress));
                    return;
                }

                // Chờ máy in khởi động lại ở địa chỉ mới, tối đa một phút.
                LanFound moved = null;
                // Polls every 3 s for up to 60 s (20 rounds). Progress is waited/45, capped at
                // 0.95; for example, waited 30 gives 0.67, and from 45 on it stays at 0.95. If the
                // address answers but the probe returns null, polling continues.
                for (var waited = 0; waited < 60 && moved == null; waited += 3)
                {
                    Status(L.F("may-in-dang-khoi-dong-lai", moveTo, waited));
                    _activity.Progress = Math.Min(0.95, waited / 45.0);
                    await Task.Delay(3000);
                    if (await AnswersAsync(moveTo))
                        moved = await PosPrinterScan.ProbeHostAsync(moveTo, CancellationToken.None);
                }
                _activity.Progress = null;
                if (moved == null)
                {
                    SetBusy(false);
                    Inform(L.F("da-gui-lenh-doi-ip-sang", moveTo, moveTo));
                    return;
                }
                report["moved"] = true;
                Log("Máy in đã chuyển sang " + moveTo + ".");

                // Hàng in đang trỏ theo địa chỉ cũ của máy in thì trỏ hết sang
                // địa chỉ mới; một máy in có thể có nhiều hàng in.
                var queues = _installed.Where(p => HostOfPort(p.Port) == oldAddress)
                                       .SelectMany(p => p.Queues).Distinct().ToList();
                var repointed = new List<string>();
                foreach (var queue in queues)
                {
                    // A failure on one queue is logged and the rest are still tried, so repointed
                    // holds only the successes.
                    try { await _handlers.MovePrinterToAddressAsync(queue, moveTo); repointed.Add(queue); }
                    catch (CommandException e) { Log("Trỏ " + queue + " sang " + moveTo + " lỗi: " + e.Message); }
                }
                report["repointed"] = repointed.Count;
                SetBusy(false);
                // If any queue was repointed, the installed list is refreshed. Otherwise the moved
                // printer goes through AddFoundAsync as a newly found printer.
                if (repointed.Count > 0)
                {
                    Inform(L.F("da-chuyen-may-in-va-tro-hang-in",
                        moveTo, string.Join(", ", repointed.Select(q => "\"" + q + "\""))));
                    await RefreshInstalledAsync();
                    return;
                }
                Inform(L.F("da-chuyen-may-in-sang-ip", moveTo));
                await AddFoundAsync(moved, UsedHosts(_usedPrinters));
            }
            finally
            {
                if (alias != null) await RemoveAliasAsync(wired.Index, alias);
                SetBusy(false);
                Telemetry.Record("lan-move", report);
            }
        }

        string HostOfPort(string port)
        {
            if (_health != null && _health.Ports.TryGetValue(port, out var known) && known.Host != null)
                return NetworkAddress.Normalize(known.Host);
            var match = Regex.Match(port ?? string.Empty, @"^(?:IP_)?(\d{1,3}(?:\.\d{1,3}){3})(?:_\d+)?$");
            return match.Success ? NetworkAddress.Normalize(match.Groups[1].Value) : null;
        }

        /// <summary>
        /// A null alias is a no-op. If the removal throws, the exception reaches the caller and the
        /// marker is kept. Errors deleting the marker are ignored.
        /// </summary>
        async Task RemoveAliasAsync(int index, string alias)
        {
            if (alias == null) return;
            await _handlers.RemoveTemporaryAddressAsync(index, alias);
            try { File.Delete(AliasMarker); } catch (Exception) { }
            Log("Đã gỡ địa chỉ mạng tạm " + alias + ".");
        }

        /// <summary>
        /// The printer port is tried first. The ping is the fallback, with an 800 ms timeout. Any
        /// ping exception counts as no answer.
        /// </summary>
        static async Task<bool> AnswersAsync(string address)
        {
            if (await CommandHandlers.CanConnectAsync(address, 9100, 800)) return true;
            try
            {
                using (var ping = new System.Net.NetworkInformation.Ping())
                    return (await ping.SendPingAsync(address, 800)).Status
                           == System.Net.NetworkInformation.IPStatus.Success;
            }
            catch (Exception) { return false; }
        }

        static string LocalHint()
        {
            var n = PosPrinterScan.LocalNetworks(1).FirstOrDefault().Key;
            return n != null ? n.Substring(0, n.LastIndexOf('.') + 1) + "x" : "192.168.1.x";
        }

        string AskIp()
        {
            return AskText(L.T("nhap-ip-may-in"), L.T("xem-ip-tren-trang-tu-kiem"), L.T("dia-chi-ip-cua-may-in"), L.T("ket-noi-thu"));
        }

        /// <summary>
        /// The buttons are the known sizes plus a final "other size" button. A negative pick
        /// returns null. Custom input gets three tries. Only the width is checked here, with 0.5 mm
        /// slack: a maximum of 80 accepts 80.4 but rejects 81. The values 15 and 110 are only
        /// passed into the prompt text.
        /// </summary>
        LabelLayout AskSingleLabel(string printer, PrinterExtent extent)
        {
            var sizes = PrintSetup.SingleLabelsFor(extent);
            if (sizes.Count == 0)
                sizes = PrintSetup.SingleLabelSizes.Select(s => PrintSetup.SingleLabel(s.width, s.height)).ToList();
            var names = sizes.Select(s => s.Button).Concat(new[] { L.T("co-khac") }).ToList();
            var pick = Ask(L.F("co-tem", printer), L.T("moi-con-tem-co-bao-nhieu"), names);
            if (pick < 0) return null;
            if (pick < sizes.Count) return sizes[pick];
            for (var tried = 0; tried < 3; tried++)
            {
                var typed = AskText(L.F("co-tem-khac", printer),
                    L.F("nhap-rong-cao-cua-mot-con", 15d, 110d,
                        extent.MaxWidthMm != null ? L.F("may-nay-toi-da-mm", extent.MaxWidthMm.Value.ToString("0")) : string.Empty),
                    L.T("co-tem-rong-x-cao-mm"), L.T("dung-co-nay"));
                if (typed == null) return null;
                var size = PrintSetup.ParseLabelSize(typed);
                if (size != null && (extent.MaxWidthMm == null || size.Value.w <= extent.MaxWidthMm + 0.5))
                {
                    Log("Cỡ tem khách nhập: " + typed + " → " + size.Value.w + " × " + size.Value.h + " mm");
                    return PrintSetup.SingleLabel(size.Value.w, size.Value.h);
                }
                Inform(L.F("chua-dung-nhap-hai-so-rong", typed,
                    size != null ? L.F("may-nay-khong-in-duoc-tem", size.Value.w) : string.Empty));
            }
            return null;
        }

        /// <summary>
        /// The TextBox is hosted inside the Ask dialog and read after it closes. Text is returned
        /// only when the first button was chosen and the trimmed text is not empty; otherwise the
        /// result is null.
        /// </summary>
        string AskText(string title, string hintText, string labelText, string okText)
        {
            var box = new TextBox();
            var pick = Ask(title, labelText, new[] { okText, L.T("flow.quay-lai") }, hintText, box);
            var value = box.Text.Trim();
            box.Dispose();
            return pick == 0 && value.Length > 0 ? value : null;
        }

        /// <summary>
        /// Cancelling leaves _folder unchanged and skips the rescan.
        /// </summary>
        async Task PickFolderAsync()
        {
            using (var dialog = new FolderBrowserDialog
            {
                Description = L.T("chon-thu-muc-co-driver-may"),
                ShowNewFolderButton = false,
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                _folder = dialog.SelectedPath;
            }
            await ScanAsync(false);
        }

        /// <summary>
        /// Checks and the first selection are restored by row position. Rows keep their marks only
        /// if ShowPlan lays them out in the same order, and positions beyond the new row count are
        /// dropped.
        /// </summary>
        void RedrawPlan()
        {
            // ShowPlan đặt lại danh sách, mất cả chọn cả tích vừa sửa → giữ lại.
            var wasChecked = new HashSet<int>(_list.CheckedIndices.Cast<int>());
            var wasSelected = _list.SelectedIndices.Count > 0 ? _list.SelectedIndices[0] : -1;
            ShowPlan();
            for (var i = 0; i < _list.Items.Count; i++)
                _list.Items[i].Checked = wasChecked.Contains(i);
            if (wasSelected >= 0 && wasSelected < _list.Items.Count) _list.Items[wasSelected].Selected = true;
        }
    }
}
