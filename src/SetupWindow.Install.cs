/*
 * Installs the printers the user ticked in the setup list and then checks each one with real
 * paper. InstallAsync keeps the checked rows that are Ready, confirms them with the summary from
 * Question, and passes them to InstallListAsync. DoAsync handles one proposal. It either runs a
 * vendor installer, or it loads an INF and/or fetches a cloud package through FetchAndInstallAsync
 * and then adds an IPP, COM/Bluetooth or plain queue. Unless a reboot is pending, it then walks
 * SetupPaperAsync and LabelPaperAsync, which share _paperDriver and _paperConfirmed and reset them
 * for each printer. The static helpers build the row texts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using SupportAgent.Core;

namespace DriverSetup.App
{
    // The whole story shown once, as rows of plain words, with a
    // checkbox per printer and a progress panel while the work happens.
    internal sealed partial class SetupWindow : Form
    {
        #region Helpers

        /// <summary>
        /// Divides by 1024² and shows one decimal below 10 MB, otherwise a whole number. For
        /// example, 5,242,880 bytes gives "5.0 MB" and 15,728,640 gives "15 MB". The number is
        /// formatted with the current culture.
        /// </summary>
        private static string Megabytes(long bytes)
        {
            double mb = bytes / (1024.0 * 1024.0);
            return mb.ToString(bytes < 10L * 1024 * 1024 ? "0.0" : "0") + " MB";
        }

        /// <summary>
        /// Chooses the text from the Connection string. Any value not listed, including null, falls
        /// to the USB branch. For "com", trailing colons are trimmed from the port name, so "COM3:"
        /// shows as COM3.
        /// </summary>
        private static string ConnectionText(SetupProposal proposal)
        {
            switch (proposal.Connection)
            {
                case "lan":
                    return "LAN " + proposal.Address;
                case "com":
                    return proposal.PortName != null
                        ? L.F("cong", proposal.PortName.TrimEnd(':'))
                        : L.T("cap-usb-com");
                case "file":
                    return L.T("bo-cai-cua-hang");
                case "bluetooth":
                    return "Bluetooth" + (proposal.Hint != null ? " · " + proposal.Hint : string.Empty);
                default:
                    return proposal.PortName != null ? "USB (" + proposal.PortName + ")" : "USB";
            }
        }

        /// <summary>
        /// A vendor installer shows its Hint, and a proposal with no driver shows a dash. For a
        /// cloud driver the size comes from Cloud, and reads "0.0 MB" when Cloud is null.
        /// </summary>
        private static string DriverText(SetupProposal proposal)
        {
            if (proposal.Kind == SetupKind.VendorInstaller)
            {
                return proposal.Hint ?? "—";
            }
            if (proposal.Driver == null)
            {
                return "—";
            }
            switch (proposal.DriverSource)
            {
                case "cloud":
                    return L.F("tai", proposal.Driver.Driver, Megabytes(proposal.Cloud?.SizeBytes ?? 0));
                case "usb":
                    return L.F("o-usb", proposal.Driver.Driver);
                case "folder":
                    return L.F("thu-muc-2", proposal.Driver.Driver);
                default:
                    return proposal.Driver.Driver;
            }
        }

        /// <summary>
        /// Kind is checked before State, so vendor installers and serial drivers never reach the
        /// State switch.
        /// </summary>
        private string StateText(SetupProposal proposal)
        {
            if (proposal.Kind == SetupKind.VendorInstaller)
            {
                return L.T("tick-neu-can-mo-bo-cai");
            }
            if (proposal.Kind == SetupKind.SerialDriver)
            {
                return proposal.State == SetupState.Ready
                    ? L.T("san-sang-cai-driver-cap")
                    : L.F("chua-co-driver", proposal.Hint);
            }
            switch (proposal.State)
            {
                // Within Ready, the order of checks decides the wording: COM first, then a generic
                // receipt, a generic label, a model the user picked (_chosen), an uncertain match
                // (worded by Preselected), and finally a certain match.
                case SetupState.Ready:
                    if (proposal.Connection == "com")
                    {
                        return L.T("tu-tick-neu-dung-cong");
                    }
                    if (proposal.Cloud != null)
                    {
                        if (proposal.Cloud.GenericReceipt != null)
                        {
                            return L.F("san-sang-bill-mm-chung", proposal.Cloud.GenericReceipt);
                        }
                        if (proposal.Cloud.GenericLabel)
                        {
                            return L.T("san-sang-tem-chung");
                        }
                        if (_chosen.Contains(proposal))
                        {
                            return L.T("san-sang-model-anh-chi-chon");
                        }
                        if (!proposal.Cloud.Certain)
                        {
                            return proposal.Preselected
                                ? L.T("san-sang-dung-ten-model")
                                : L.T("nen-kiem-tra-gan-dung-model");
                        }
                        return L.T("san-sang-dung-ma-may");
                    }
                    // Non-cloud matches show Score as a percentage, so a Score of 0.92 becomes 92.
                    // A missing driver gives 0.
                    int score = (int)Math.Round((proposal.Driver?.Score ?? 0) * 100);
                    return proposal.Preselected
                        ? L.F("san-sang-khop", score)
                        : L.F("nen-kiem-tra-khop", score);
                case SetupState.NeedsPort:
                    return L.T("rut-cap-usb-cam-lai-roi");
                default:
                    // Every state other than Ready and NeedsPort lands here, and the wording
                    // depends only on whether _cloudProblem is set.
                    return _cloudProblem == null ? L.T("kho-chua-co-driver") : L.T("chua-lay-duoc-driver-mang");
            }
        }

        /// <summary>
        /// Only checked rows whose Tag is a SetupProposal in Ready state are installed. Ticked rows
        /// in any other state are dropped without a message.
        /// </summary>
        private async Task InstallAsync()
        {
            var chosen = _list.CheckedItems.Cast<ListViewItem>()
                .Select(i => i.Tag).OfType<SetupProposal>()
                .Where(p => p.State == SetupState.Ready).ToList();
            if (chosen.Count == 0)
            {
                Inform(L.T("anh-chi-chua-tick-dong-nao"));
                return;
            }

            int answer = Ask(L.T("flow.xac-nhan"), Question(chosen),
                new[] { L.T("flow.cai-ngay"), L.T("flow.quay-lai") });
            // Only the first button (index 0) proceeds. Any other answer is logged and stops here.
            if (answer != 0)
            {
                Log("Không đồng ý cài.");
                return;
            }

            await InstallListAsync(chosen);
        }

        /// <summary>
        /// Takes one of two routes. A match with Download gets the vendor URL, SHA-256 value, size
        /// and INF name passed to the package installer. Without Download, a grant is first
        /// requested for PackageId at CatalogBaseUrl and then passed to the server install. Neither
        /// route can be cancelled, because CancellationToken.None is used throughout.
        /// </summary>
        private async Task<JObject> FetchAndInstallAsync(CloudMatch match)
        {
            if (match.Download != null)
            {
                Status(L.F("dang-tai-driver-tu-trang-hang", match.Vendor, Megabytes(match.SizeBytes)));
                // Only the host part of the download URL goes into the log.
                Log("Tải driver từ trang của hãng: " + match.DisplayName + " · " + new Uri(match.Download.Url).Host);
                return await _handlers.InstallPrinterDriverFromPackageAsync(
                    match.DisplayName, match.Download.Url, match.Download.Sha256, match.SizeBytes, CancellationToken.None, match.Download.InfName);
            }
            Status(L.F("dang-tai-driver-tu-kho-support", Megabytes(match.SizeBytes)));
            string grant = await DriverCloud.GrantAsync(CatalogBaseUrl, match.PackageId, CancellationToken.None);
            return await _handlers.InstallPrinterDriverFromServerAsync(
                match.DisplayName, match.PackageId, grant, CatalogBaseUrl, CancellationToken.None);
        }

        // The first brand-driver download on a PC needs one "I agree" — asked
        // and remembered per brand.
        private static string VendorTermsFile(string vendor)
        {
            // Keeps only ASCII lowercase letters and digits of the vendor name, so "Acme-Print 2"
            // becomes "acmeprint2". A name with none of these falls back to one fixed name, so
            // such vendors share one marker file. The folder is machine-wide common application
            // data, so the agreement covers every user of the PC.
            string name = new string(vendor.ToLowerInvariant().Where(c =>
                (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')).ToArray());
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PrileZaAI", "CaiMayIn", "dieu-khoan-" + (name.Length > 0 ? name : "hang"));
        }

        /// <summary>
        /// The marker file's existence counts as agreement. If the existence check throws, the code
        /// falls through and asks.
        /// </summary>
        private bool AcceptVendorTerms(CloudMatch match, string printerName)
        {
            string vendor = match.Vendor;
            string file = VendorTermsFile(vendor);
            try
            {
                if (File.Exists(file))
                {
                    return true;
                }
            }
            catch (Exception) { }

            // The view button is added only when TermsUrl exists. Its presence shifts the refuse
            // button from index 1 to 2, which is why the answer == 1 test also checks termsUrl.
            var buttons = new List<string> { L.T("terms.dong-y") };
            string termsUrl = match.Download?.TermsUrl;
            if (termsUrl != null)
            {
                buttons.Add(L.F("terms.xem", vendor));
            }
            buttons.Add(L.T("terms.khong"));
            // Opening the terms page shows the same question again. Refusing, or any answer other
            // than agree or view, leaves the loop and returns false.
            while (true)
            {
                int answer = Ask(
                    L.F("terms.tieu-de", vendor),
                    L.F("terms.noi-dung", vendor, printerName),
                    buttons);
                if (answer == 0)
                {
                    Log("Đồng ý điều khoản của hãng " + vendor + " (" + printerName + ").");
                    try
                    {
                        // A failure to write the marker is ignored. The agreement still counts for
                        // this call, but the question returns next time.
                        Directory.CreateDirectory(Path.GetDirectoryName(file));
                        // The content is a round-trip UTC timestamp plus the terms URL; only the
                        // file's existence is ever checked.
                        File.WriteAllText(file, DateTime.UtcNow.ToString("o") + " " + (termsUrl ?? string.Empty));
                    }
                    catch (Exception) { }
                    return true;
                }
                if (termsUrl != null && answer == 1)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo(termsUrl) { UseShellExecute = true });
                    }
                    catch (Exception exception)
                    {
                        Log("Không mở được trang điều khoản của hãng: " + exception.Message);
                    }
                    continue;
                }
                break;
            }
            return false;
        }

        /// <summary>
        /// Shows the terms dialog with fixed sample values and discards the answer. Nothing is
        /// recorded, no page is opened and no marker file is written.
        /// </summary>
        internal void PreviewVendorTerms()
        {
            Ask(L.F("terms.tieu-de", "Canon"), L.F("terms.noi-dung", "Canon", "Canon LBP6030/6040/6018L"),
                new[] { L.T("terms.dong-y"), L.F("terms.xem", "Canon"), L.T("terms.khong") });
        }

        /// <summary>
        /// The text is built as a count line, a blank line, one bullet per proposal, a blank line
        /// and a closing sentence.
        /// </summary>
        private static string Question(List<SetupProposal> chosen)
        {
            var text = new StringBuilder();
            text.AppendLine(L.F("cai-viec-sau", chosen.Count));
            text.AppendLine();
            foreach (SetupProposal proposal in chosen)
            {
                text.Append("• ");
                switch (proposal.Kind)
                {
                    case SetupKind.SerialDriver:
                        text.AppendLine(L.F("cai-driver-cap", proposal.PrinterName));
                        break;
                    case SetupKind.VendorInstaller:
                        text.AppendLine(L.F("mo-bo-cai-cua-hang-lam", proposal.InstallerPath));
                        break;
                    // The default bullet joins the printer name, the driver, a cloud source note
                    // (vendor page when Download is set, otherwise the store, with size) and a
                    // connection note: the LAN address, the COM port with colons trimmed, or ",
                    // USB" for anything else.
                    default:
                        text.AppendLine(proposal.PrinterName + " — " + proposal.Driver.Driver
                            + (proposal.DriverSource == "cloud"
                                ? (proposal.Cloud?.Download != null
                                    ? L.F("tai-tu-trang-hang", Megabytes(proposal.Cloud.SizeBytes), proposal.Cloud.Vendor)
                                    : L.F("tai-tu-kho-prileza", Megabytes(proposal.Cloud?.SizeBytes ?? 0L)))
                                : string.Empty)
                            + (proposal.Connection == "lan"
                                ? L.F("may-in-mang", proposal.Address)
                                : proposal.Connection == "com"
                                    ? L.F("cong-in-chu-thuong", proposal.PortName.TrimEnd(':'))
                                    : ", USB"));
                        break;
                }
            }
            text.AppendLine();
            text.Append(L.T("ung-dung-se-tu-tai-driver"));
            return text.ToString();
        }

        /// <summary>
        /// The steps run in order, and each can end early: vendor installer, Bluetooth port, INF
        /// load, serial driver, cloud package, IPP, then queue creation and the paper check. Only
        /// the final return passes true as the last argument.
        /// </summary>
        private async Task<Outcome> DoAsync(SetupProposal proposal)
        {
            _activity.Title = L.F("dang-cai", proposal.PrinterName);
            Status(L.T("vui-long-cho-co-the-mat"));

            if (proposal.Kind == SetupKind.VendorInstaller)
            {
                Status(L.T("dang-cho-bo-cai-cua-hang"));
                // With UseShellExecute, Process.Start can return null when no new process was
                // started; that case is raised as an install failure.
                Process process = Process.Start(new ProcessStartInfo
                {
                    FileName = proposal.InstallerPath,
                    UseShellExecute = true
                });
                if (process == null)
                {
                    throw new CommandException(L.T("khong-mo-duoc-bo-cai"), "DRIVER_INSTALL_FAILED");
                }
                using (process)
                {
                    // WaitForExit blocks, so it runs on a pool thread to keep the window
                    // responsive. The outcome is built the same way whatever the exit code.
                    await Task.Run(() => process.WaitForExit());
                    Log("Đã chạy bộ cài: " + proposal.InstallerPath + " · mã thoát " + process.ExitCode);
                    return new Outcome(proposal.PrinterName, true,
                        L.F("da-chay-bo-cai-ma-bam", process.ExitCode), false);
                }
            }

            string port = proposal.PortName;
            if (proposal.Connection == "bluetooth")
            {
                // PrepareBluetoothAsync supplies the port to use later. When it returns null, this
                // proposal ends without adding a queue.
                port = await PrepareBluetoothAsync(proposal);
                if (port == null)
                {
                    return new Outcome(proposal.PrinterName, true, L.T("bt.la-may-usb"), false);
                }
            }

            string rebootNote = string.Empty;
            if (proposal.InfPath != null)
            {
                JObject result;
                try
                {
                    result = await _handlers.InstallDriverInfAsync(proposal.InfPath);
                }
                catch (CommandException exception)
                    when (exception.ErrorCode == "DRIVER_INSTALL_FAILED"
                          && exception.Message.Contains("(mã 259)"))
                {
                    // Stored in Windows with no device matched (a network printer has none): the
                    // queue is added by the driver's name, as for a catalogue package.
                    result = new JObject { ["exitCode"] = 259 };
                }
                Log("Đã nạp driver: " + proposal.InfPath + " · mã " + result["exitCode"]?.ToString());
                // A reboot is noted only when rebootRequired is a real boolean true. A non-empty
                // rebootNote later skips the paper test.
                if (result["rebootRequired"]?.Type == JTokenType.Boolean && (bool)result["rebootRequired"])
                {
                    rebootNote = L.T("windows-yeu-cau-khoi-dong-lai");
                }
            }

            // A serial driver ends once the INF is loaded; no queue is added for it.
            if (proposal.Kind == SetupKind.SerialDriver)
            {
                return new Outcome(proposal.PrinterName, true,
                    L.F("da-cai-driver-cap-bam-quet", rebootNote), false);
            }

            // The proposal's driver name is the default. A cloud install can replace it with the
            // driverName the package reports.
            string driverName = proposal.Driver.Driver;
            if (proposal.DriverSource == "cloud" && proposal.Cloud != null)
            {
                JObject installed = null;
                try
                {
                    installed = await FetchAndInstallAsync(proposal.Cloud);
                }
                catch (CommandException exception)
                    when (exception.ErrorCode == "DRIVER_INSTALL_FAILED"
                          && exception.Message.Contains("(mã 259)"))
                {
                    // Driver stored in Windows, but no device matched at install time
                    // (code 259). The driver IS installed — continue and add the
                    // printer by its driver name.
                    Log("Gói " + proposal.Cloud.PackageId + ": driver đã nạp vào Windows, chưa gắn thiết bị nào (mã 259) — thêm máy in theo tên driver.");
                }
                // installed stays null on the code 259 path, so these checks are skipped and the
                // proposal's driver name is kept.
                if (installed != null)
                {
                    Log("Đã tải và cài gói " + proposal.Cloud.PackageId
                        + " (" + proposal.Cloud.DisplayName + "): " + installed["note"]?.ToString());
                    // Only an explicit installed:false aborts, using the package's note or a
                    // default text. A missing flag is not treated as failure.
                    if (installed["installed"]?.Type == JTokenType.Boolean && !(bool)installed["installed"])
                    {
                        throw new CommandException(
                            installed["note"]?.ToString() ?? L.T("khong-cai-duoc-driver-tu-kho"),
                            "DRIVER_INSTALL_FAILED");
                    }

                    if (installed["rebootRequired"]?.Type == JTokenType.Boolean && (bool)installed["rebootRequired"])
                    {
                        rebootNote = L.T("windows-yeu-cau-khoi-dong-lai");
                    }
                    if (installed["driverName"]?.Type == JTokenType.String)
                    {
                        driverName = installed["driverName"].ToString();
                    }
                }
            }

            // IPP queues use PortName as the target and return here, skipping COM port setup, the
            // reboot note and the paper check.
            if (proposal.DriverSource == "ipp")
            {
                Status(L.T("dang-them-may-in"));
                JObject ippResult = await _handlers.AddIppPrinterAsync(proposal.PrinterName, proposal.PortName);
                Log("Đã cài qua IPP: " + proposal.PrinterName + " · " + ippResult["driver"]?.ToString() + " · " + proposal.PortName);
                return new Outcome(proposal.PrinterName, true, L.T("ipp.da-cai"), false);
            }

            // The COM port must exist before AddPrinterAsync binds to it. For Bluetooth, port is
            // the value PrepareBluetoothAsync returned.
            if (proposal.Connection == "com" || proposal.Connection == "bluetooth")
            {
                await _handlers.EnsureComPortAsync(port);
            }
            Status(L.T("dang-them-may-in"));
            JObject addResult = await _handlers.AddPrinterAsync(
                proposal.PrinterName, port, driverName, proposal.PortAddress);
            // alreadyPresent true only changes the wording; the run continues as for a new queue.
            bool existed = addResult["alreadyPresent"]?.Type == JTokenType.Boolean && (bool)addResult["alreadyPresent"];
            Log("Đã cài: " + proposal.PrinterName + " · " + driverName + " · " + port);
            string detail = (existed ? L.T("da-co-san-tren-may") : L.T("da-cai-xong"));
            // The source suffix is a bare full stop for non-cloud drivers, the vendor name for a
            // vendor download, or the store text otherwise.
            if (proposal.DriverSource != "cloud")
            {
                detail += ".";
            }
            else if (proposal.Cloud?.Download != null)
            {
                detail += L.F("driver-tu-trang-hang", proposal.Cloud.Vendor);
            }
            else
            {
                detail += L.T("driver-tu-kho-prileza");
            }
            detail += rebootNote;
            string printer = proposal.PrinterName;
            // A Bluetooth queue whose device is cached in _btByQueue has its address remembered
            // against the queue name.
            if (proposal.Connection == "bluetooth"
                && _btByQueue.TryGetValue(proposal.PrinterName, out BluetoothPrinterInfo cached))
            {
                _btChoices.RememberQueue(proposal.PrinterName, cached.Address);
            }

            // Confirm it physically worked, chosen size, remembered (unless a
            // reboot is queued — a driver half-loaded for now must not be the test).
            if (rebootNote.Length == 0)
            {
                // Busy is cleared while the paper dialogs run and restored in finally, even on
                // errors. Only CommandException is caught here; any other exception propagates out
                // of DoAsync.
                SetBusy(false);
                if (proposal.Connection == "bluetooth" && proposal.Hint != null)
                {
                    _sampleTitles[proposal.PrinterName] = L.F("bt.tieu-de-mau", proposal.Hint);
                }
                try
                {
                    PaperOutcome paper = await SetupPaperAsync(proposal.PrinterName, driverName);
                    // The paper step may report a different queue, such as the renamed label queue
                    // or the receipt pair, and the outcome then uses that name.
                    printer = paper.Printer;
                    detail += " " + paper.Detail + TurnHint(proposal.PrinterName);
                }
                catch (CommandException exception)
                {
                    detail += L.F("chua-dat-kho-in-mau-duoc", Err(exception));
                    Log("Khổ giấy lỗi: " + proposal.PrinterName + " · " + exception.Message);
                }
                finally
                {
                    SetBusy(true);
                }
            }
            // Only an explicit false from ConfirmBluetoothMineAsync changes the outcome.
            if (proposal.Connection == "bluetooth" && await ConfirmBluetoothMineAsync(proposal) == false)
            {
                return new Outcome(proposal.PrinterName, false, L.T("bt.da-go-khong-phai"), false);
            }
            return new Outcome(printer, true, detail, true);
        }
        #endregion

        /// <summary>
        /// Takes snapshots before ShowPlan rebuilds the rows. A row ends up ticked if it was ticked
        /// before, or if it is in tickNew and was not listed before. Names are compared
        /// case-insensitively. For example, with A ticked and B unticked, tickNew {B, C} gives A
        /// ticked, B unticked, C ticked.
        /// </summary>
        private void RedrawPlanKeepingTicks(IEnumerable<string> tickNew)
        {
            var keep = new HashSet<string>(
                _list.CheckedItems.Cast<ListViewItem>()
                     .Select(i => i.Tag).OfType<SetupProposal>().Select(p => p.PrinterName),
                StringComparer.OrdinalIgnoreCase);
            var before = new HashSet<string>(
                _list.Items.Cast<ListViewItem>().Select(i => i.Tag).OfType<SetupProposal>()
                     .Select(p => p.PrinterName), StringComparer.OrdinalIgnoreCase);
            var newlyAdded = new HashSet<string>(tickNew.Where(n => !before.Contains(n)), StringComparer.OrdinalIgnoreCase);

            ShowPlan();
            foreach (ListViewItem item in _list.Items)
            {
                if (!(item.Tag is SetupProposal p)) continue;
                item.Checked = keep.Contains(p.PrinterName) || newlyAdded.Contains(p.PrinterName);
            }
        }

        private static string FeedHint => L.T("khi-doi-cuon-giay-giu-nut");

        // The queue's current spooler status, or null when it can't be read.
        private async Task<int?> ReadQueueStatusAsync(string printer)
        {
            try
            {
                // Reads health for all queues and picks the first whose name matches
                // case-insensitively. Any exception, or no match, gives null.
                var health = await _handlers.ReadPrinterHealthAsync(false);
                HealthQueue queue = health.Queues?.FirstOrDefault(q => string.Equals(q.Name, printer, StringComparison.OrdinalIgnoreCase));
                return queue?.Status;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Resets the shared paper state for this printer, then picks a path from the printer's
        /// use. Office printers only get a test page. Receipt and label printers go straight to
        /// their sample. A printer of any other use gets a three-way question.
        /// </summary>
        private async Task<PaperOutcome> SetupPaperAsync(string printer, string driverName)
        {
            _paperDriver = driverName;
            _paperConfirmed = false;
            PrinterUse use = PrintSetup.UseOf(printer, driverName);
            if (use == PrinterUse.Office)
            {
                Status(L.T("dang-in-trang-thu"));
                await _handlers.PrintTestPageAsync(printer);
                Log("In thử: " + printer + " · máy in đã nhận lệnh.");
                return new PaperOutcome(printer, L.T("da-in-trang-thu-xem-may"));
            }

            // If the sizes can't be read, the failure is logged and a default PrinterExtent is
            // kept, so later steps work without width limits.
            var extent = new PrinterExtent();
            try
            {
                JObject sizes = await _handlers.ListPaperSizesAsync(printer);
                extent = PrinterExtent.From(sizes["extent"]);
            }
            catch (CommandException exception)
            {
                Log("Không đọc được khổ giấy của " + printer + ": " + exception.Message);
            }

            // A printer classed Dual that fails the IsDual check on its name, driver and extent is
            // treated as a label printer.
            if (use == PrinterUse.Dual && !PrintSetup.IsDual(printer + " " + driverName, extent))
            {
                use = PrinterUse.Label;
                _dualUse.Add(new[] { printer });
            }

            if (use == PrinterUse.Receipt)
            {
                string receiptText = await ReceiptSampleAsync(printer, null);
                _dualUse.Add(new[] { printer });
                return new PaperOutcome(printer, receiptText);
            }
            if (use == PrinterUse.Label)
            {
                string labelText = await LabelPaperAsync(printer, extent);
                _dualUse.Add(new[] { printer });
                return new PaperOutcome(printer, labelText);
            }

            int choice = Ask(L.F("may-in", printer), L.T("may-nay-in-duoc-ca-tem"),
                new[] { L.T("in-tem-ma-vach"), L.T("in-hoa-don"), L.T("ca-hai-tao-2-may-in") });
            // Any of the three buttons records the printer in _dualUse; a dismissed question does
            // not.
            if (choice >= 0 && choice <= 2)
            {
                _dualUse.Add(new[] { printer });
            }
            if (choice == 0)
            {
                return new PaperOutcome(printer, await LabelPaperAsync(printer, extent));
            }
            if (choice == 1)
            {
                // Item2 of DualQueueNames is the receipt queue name. If an installed printer
                // already uses it as its receipt queue, the sample goes there instead of to this
                // printer.
                string pairReceipt = PrintSetup.DualQueueNames(printer).Item2;
                string target = _installed.Any(p => string.Equals(p.ReceiptQueue, pairReceipt, StringComparison.OrdinalIgnoreCase))
                    ? pairReceipt
                    : printer;
                return new PaperOutcome(target, await ReceiptSampleAsync(target, extent));
            }
            // Any answer other than 0, 1 or 2 leaves the paper size unset.
            if (choice != 2)
            {
                return new PaperOutcome(printer, L.T("chua-dat-kho-giay-anh-chi"));
            }

            var names = PrintSetup.DualQueueNames(printer);
            Status(L.F("dang-tao-2-may-in-va", names.Item1, names.Item2));
            // The comparison is ordinal, so a name differing only in case is still renamed. The
            // rename must come first because the duplicate is made from Item1.
            if (!string.Equals(printer, names.Item1, StringComparison.Ordinal))
            {
                await _handlers.RenamePrinterAsync(printer, names.Item1);
            }
            await _handlers.DuplicatePrinterAsync(names.Item1, names.Item2);
            Log("Tạo 2 máy in: " + names.Item1 + " · " + names.Item2);
            string label = await LabelPaperAsync(names.Item1, extent);
            string receipt = await ReceiptSampleAsync(names.Item2, extent);
            return new PaperOutcome(names.Item1, L.F("da-tao-2-may-in-tren", names.Item2, names.Item1, label, receipt));
        }

        private async Task<string> LabelPaperAsync(string printer, PrinterExtent extent)
        {
            // LayoutsFor splits layouts into those that fit the extent and those that are too
            // wide. If none fit, every label layout is offered.
            var (fits, tooWide) = PrintSetup.LayoutsFor(extent);
            if (fits.Count == 0)
            {
                fits = PrintSetup.LabelLayouts.ToList();
            }
            // The too-wide note appears only when the maximum width is known and some layout
            // exceeds it.
            string note = tooWide.Count > 0 && extent.MaxWidthMm.HasValue
                ? L.F("may-nay-kho-toi-da-mm", extent.MaxWidthMm.Value.ToString("0"),
                    string.Join(", ", tooWide.Select(l => L.F("giay-tem", l.Across))))
                : string.Empty;
            LabelLayout preset = PrintSetup.DefaultLabelLayout(printer, _paperDriver, fits);

            // Allows up to three layouts. The first attempt uses the preset without asking when
            // one exists, and a "choose another size" answer moves to the next attempt.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                LabelLayout layout;
                if (attempt == 0 && preset != null)
                {
                    layout = preset;
                    Log("Label size: " + printer + " starts on 3 across (TSC/Godex default).");
                }
                else
                {
                    int pick = Ask(L.F("kho-tem", printer), L.F("cuon-giay-tem-cua-anh-chi", note),
                        fits.Select(l => l.Button).ToList());
                    if (pick < 0)
                    {
                        return L.T("chua-dat-kho-tem-anh-chi");
                    }
                    layout = fits[pick];
                }
                // A one-across pick asks for the single label's own size. A null answer cancels
                // the whole label setup.
                if (layout.Across == 1)
                {
                    LabelLayout single = AskSingleLabel(printer, extent);
                    if (single == null)
                    {
                        return L.T("chua-dat-kho-tem-anh-chi");
                    }
                    layout = single;
                }

                Status(L.F("dang-dat-cho-va-in-tem", layout.Describe, printer));
                // The size is set, its result noted, and then EnsureTurnedAsync gets a callback
                // that repeats the same call with the printer's stored orientation.
                JObject set = await _handlers.SetPaperSizeAsync(printer, layout.Token, "gaps", true, null, _orientations.Get(printer));
                NotePaperResult(set);
                await EnsureTurnedAsync(printer,
                    () => _handlers.SetPaperSizeAsync(printer, layout.Token, "gaps", true, null, _orientations.Get(printer)));

                int answer;
                int tries = 0;
                // Answering "no paper" runs PaperHelpAsync and prints again. With tries starting
                // at 0, there are at most three prints and two help rounds before the answer is
                // accepted.
                while (true)
                {
                    await PaperGateAsync(printer, _paperDriver);
                    await _handlers.PrintSampleAsync(printer, "label", layout.Across, null);
                    // Records the last sample sent to this printer as its kind and label count.
                    _samples[printer] = ("label", layout.Across);
                    Log("Khổ tem: " + printer + " · " + layout.Describe + " · đã in " + layout.Across + " tem mẫu");
                    answer = Ask(L.F("tem-mau", printer),
                        L.F("may-vua-in-ten-hang-gia",
                            layout.Across == 1 ? L.T("1-tem-mau") : L.F("1-hang-tem-mau", layout.Across),
                            FeedHint),
                        new[] { L.T("vua-roi"), L.T("flow.khong-ra-giay"), L.T("chua-vua-chon-kho-khac") });
                    if (answer != 1 || tries >= 2)
                    {
                        break;
                    }
                    await PaperHelpAsync(printer, _paperDriver, L.T("flow.to-mau-chua-ra"), false);
                    tries++;
                }

                if (answer == 0)
                {
                    _paperConfirmed = true;
                }
                // Both "fits" and "choose another" record the layout token, and only "fits" marks
                // it confirmed.
                if (answer == 0 || answer == 2)
                {
                    RecordPaper("label", layout.Token, answer == 0);
                }
                if (answer == 1)
                {
                    return L.T("flow.chua-ra-giay-ket-qua");
                }
                // Any other answer, such as a dismissed dialog, returns the set-size text without
                // the confirmation phrase.
                if (answer != 2)
                {
                    return L.F("dat-da-in-tem-mau", layout.Describe,
                        answer == 0 ? L.T("anh-chi-xac-nhan-tem-vua") : string.Empty);
                }
            }
            // Reached only when all three attempts ended with "choose another size".
            return L.T("da-thu-3-kho-tem-nhung");
        }
    }
}
