# Stand-in for the Windows cmdlets the program's scripts call (PrintManagement, PnpDevice, CIM, services,
# NetAdapter, pnputil, Authenticode), for machines without Windows. Each does the real thing on a
# JSON machine state: the file named by CAIMAYIN_STUB_MACHINE. Only the called cmdlets and the parameters the
# scripts pass are here.

$script:Gate = [Threading.Mutex]::new($false, 'CaiMayInStubMachine')

function Use-Machine([scriptblock]$Work, [switch]$Save) {
    # One process at a time reads, changes and writes the state. A failure (Fail) becomes the calling
    # cmdlet's error, so -ErrorAction works on it as on Windows, and nothing is saved.
    $null = $script:Gate.WaitOne()
    try {
        $m = Get-Content -Raw -LiteralPath $env:CAIMAYIN_STUB_MACHINE | ConvertFrom-Json -AsHashtable
        $out = & $Work $m
        if ($Save) {
            $tmp = $env:CAIMAYIN_STUB_MACHINE + '.tmp'
            $m | ConvertTo-Json -Depth 20 | Set-Content -LiteralPath $tmp -Encoding utf8
            Move-Item -LiteralPath $tmp -Destination $env:CAIMAYIN_STUB_MACHINE -Force
        }
        $out
    }
    catch [Management.Automation.RuntimeException] {
        if ($_.FullyQualifiedErrorId -notlike 'CaiMayInStub*') { throw }
        $failure = $_
    }
    finally { $script:Gate.ReleaseMutex() }
    if ($failure) { $PSCmdlet.WriteError($failure) }
}

function Fail([string]$Message, [string]$Category = 'ObjectNotFound') {
    throw [Management.Automation.ErrorRecord]::new([Exception]::new($Message), 'CaiMayInStub', $Category, $null)
}

function Need-Spooler($m) {
    if ($m.spooler -ne 'Running') { Fail 'The spooler service is not reachable.' 'ResourceUnavailable' }
}

function Need-Service([string]$Name) {
    if ($Name -ne 'Spooler') { Fail "Cannot find any service with service name '$Name'." }
}

function Find-Queue($m, [string]$Name) {
    $q = @($m.printers | Where-Object { $_.name -eq $Name })
    if ($q.Count -eq 0) { Fail "The printer '$Name' was not found." }
    $q[0]
}

function Show-Queue($q, $m) {
    $status = [int]$q.status
    if ($q.offline) { $status = $status -bor 0x80 }
    [pscustomobject]@{ Name = $q.name; DriverName = $q.driver; PortName = $q.port; PrinterStatus = $status
                       JobCount = @($q.jobs).Count; Default = ($m.defaultPrinter -eq $q.name); WorkOffline = [bool]$q.offline }
}

function Get-Printer {
    [CmdletBinding()] param([string]$Name)
    Use-Machine {
        param($m)
        Need-Spooler $m
        if ($Name) { Show-Queue (Find-Queue $m $Name) $m } else { foreach ($q in $m.printers) { Show-Queue $q $m } }
    }
}

function Add-Printer {
    [CmdletBinding()] param([string]$Name, [string]$DriverName, [string]$PortName, [string]$IppURL)
    Use-Machine -Save {
        param($m)
        Need-Spooler $m
        if (@($m.printers | Where-Object { $_.name -eq $Name }).Count) { Fail "The printer '$Name' already exists." 'ResourceExists' }
        if ($IppURL) { $DriverName = 'Microsoft IPP Class Driver'; $PortName = $IppURL }
        elseif (-not @($m.ports | Where-Object { $_.name -eq $PortName }).Count) { Fail "The port '$PortName' does not exist." }
        if (-not @($m.drivers | Where-Object { $_.name -eq $DriverName }).Count) { Fail "The driver '$DriverName' is not installed." }
        $m.printers = @($m.printers) + @{ name = $Name; driver = $DriverName; port = $PortName; status = 0; offline = $false; jobs = @() }
    }
}

function Remove-Printer {
    [CmdletBinding()] param([string]$Name)
    Use-Machine -Save {
        param($m)
        Need-Spooler $m
        $null = Find-Queue $m $Name
        $m.printers = @($m.printers | Where-Object { $_.name -ne $Name })
        if ($m.defaultPrinter -eq $Name) { $m.defaultPrinter = $null }
    }
}

function Rename-Printer {
    [CmdletBinding()] param([string]$Name, [string]$NewName)
    Use-Machine -Save {
        param($m)
        Need-Spooler $m
        $q = Find-Queue $m $Name
        if (@($m.printers | Where-Object { $_.name -eq $NewName }).Count) { Fail "The printer '$NewName' already exists." 'ResourceExists' }
        $q.name = $NewName
        if ($m.defaultPrinter -eq $Name) { $m.defaultPrinter = $NewName }
    }
}

function Set-Printer {
    [CmdletBinding()] param([string]$Name, [string]$PortName, [string]$DriverName)
    Use-Machine -Save {
        param($m)
        Need-Spooler $m
        $q = Find-Queue $m $Name
        if ($PortName) {
            if (-not @($m.ports | Where-Object { $_.name -eq $PortName }).Count) { Fail "The port '$PortName' does not exist." }
            $q.port = $PortName
        }
        if ($DriverName) {
            if (-not @($m.drivers | Where-Object { $_.name -eq $DriverName }).Count) { Fail "The driver '$DriverName' is not installed." }
            $q.driver = $DriverName
        }
    }
}

function Get-PrinterDriver {
    [CmdletBinding()] param([string]$Name)
    Use-Machine {
        param($m)
        Need-Spooler $m
        $drivers = @($m.drivers | Where-Object { -not $Name -or $_.name -eq $Name })
        if ($Name -and $drivers.Count -eq 0) { Fail "The printer driver '$Name' was not found." }
        foreach ($d in $drivers) { [pscustomobject]@{ Name = $d.name; InfPath = $d.inf } }
    }
}

function Add-PrinterDriver {
    [CmdletBinding()] param([string]$Name)
    Use-Machine -Save {
        param($m)
        Need-Spooler $m
        $package = @($m.driverStore | Where-Object { $_.models -contains $Name })
        if ($package.Count -eq 0) { Fail "The specified driver '$Name' does not exist in the driver store." }
        if (-not @($m.drivers | Where-Object { $_.name -eq $Name }).Count) {
            # What the driver offers follows its kind: a label printer, a receipt printer, else an office page.
            $sizes = if ($Name -match 'label|tem|tsc|godex|zebra|365b|420b|ttp') { @(@{ name = '108x297'; w = 108; h = 297 }, @{ name = '50x30'; w = 50; h = 30 }) }
                     elseif ($Name -match 'pos|receipt|80|58|xp-|esc') { @(@{ name = '80x297'; w = 80; h = 297 }, @{ name = '58x297'; w = 58; h = 297 }) }
                     else { @(@{ name = 'A4'; w = 210; h = 297 }) }
            $m.drivers = @($m.drivers) + @{ name = $Name; inf = $package[-1].published; paperSizes = $sizes; customSizes = $true; margins = $true
                                            orientations = @('Portrait', 'ReversePortrait', 'Landscape', 'ReverseLandscape'); mediaTypes = @('Label', 'Continuous', 'Plain') }
        }
    }
}

function Read-Inf([string]$Path) {
    # The .inf's sections (comments dropped), its %strings% filled in, and the models its [Manufacturer] lists
    # (every decorated models section) with their hardware IDs.
    $sections = @{}; $section = $null
    foreach ($line in Get-Content -LiteralPath $Path) {
        $text = ($line -replace ';.*$', '').Trim()
        if ($text -match '^\[(.+)\]$') { $section = $Matches[1].ToLower(); $sections[$section] = @() }
        elseif ($text -and $section) { $sections[$section] += $text }
    }
    $strings = @{}
    foreach ($text in $sections['strings']) { if ($text -match '^([^=]+?)\s*=\s*"?(.*?)"?$') { $strings[$Matches[1].ToLower()] = $Matches[2] } }
    $fill = { param($value) [regex]::Replace($value.Trim().Trim('"'), '%([^%]+)%', { param($x) $strings[$x.Groups[1].Value.ToLower()] }) }
    $models = @(); $ids = @()
    foreach ($text in $sections['manufacturer']) {
        $names = @(($text -split '=', 2)[1] -split ',' | ForEach-Object { $_.Trim().ToLower() })
        foreach ($name in @($names[0]) + @($names | Select-Object -Skip 1 | ForEach-Object { $names[0] + '.' + $_ })) {
            foreach ($model in $sections[$name]) {
                $parts = @($model -split '[=,]' | ForEach-Object { $_.Trim() })
                $models += & $fill $parts[0]
                $ids += @($parts | Select-Object -Skip 2)
            }
        }
    }
    @{ original = (Split-Path -Leaf $Path); models = @($models | Select-Object -Unique); hardwareIds = @($ids | Select-Object -Unique) }
}

function pnputil {
    # Only "pnputil /add-driver X.inf /install": the package goes into the driver store (the same file again
    # replaces its earlier copy) and onto every present device whose hardware or compatible IDs it declares.
    # A USB printer device that gets its driver so starts, and its USB port appears. The exit code is 0, or 259
    # when no present device matched; 2 when the .inf is not there.
    if ($args[0] -ne '/add-driver' -or $args.Count -lt 2) { 'Invalid command.'; $global:LASTEXITCODE = 87; return }
    $path = [string]$args[1]
    'Microsoft PnP Utility', '', "Adding driver package:  $(Split-Path -Leaf $path)"
    if (-not (Test-Path -LiteralPath $path)) { 'Failed to add driver package: The system cannot find the file specified.'; $global:LASTEXITCODE = 2; return }
    $package = Read-Inf $path
    $install = $args -contains '/install'
    $matched = Use-Machine -Save {
        param($m)
        $earlier = @($m.driverStore | Where-Object { $_.original -eq $package.original })
        $package.published = if ($earlier.Count) { $earlier[0].published } else { 'oem' + (@($m.driverStore).Count + 1) + '.inf' }
        $m.driverStore = @($m.driverStore | Where-Object { $_.original -ne $package.original }) + $package
        $count = 0
        foreach ($d in $m.devices) {
            if ($install -and $d.present -and @(@($d.hardwareIds) + @($d.compatibleIds) | Where-Object { $package.hardwareIds -contains $_ }).Count) {
                $d.driverInf = $package.published; $count++
                # A device that was waiting for its driver starts as what the driver makes of it (a COM port for a serial cable).
                if ($d.status -ne 'OK') { $d.status = 'OK'; if ($d.driverClass) { $d.class = $d.driverClass; $d.name = $d.driverName } }
                $port = $d.properties['DEVPKEY_Device_LocationInfo']
                if ($port -like 'USB*' -and -not @($m.ports | Where-Object { $_.name -eq $port }).Count) { $m.ports = @($m.ports) + @{ name = $port; host = $null } }
            }
        }
        $count
    }
    'Driver package added successfully.', "Published Name:         $($package.published)"
    if ($install -and $matched -eq 0) { 'No devices matched the driver package.'; $global:LASTEXITCODE = 259 }
    else { "Driver package installed on $matched device(s)."; $global:LASTEXITCODE = 0 }
}

function Get-AuthenticodeSignature {
    [CmdletBinding()] param([string]$FilePath)
    # A package's security catalogue is text here; its "Signer:" line names who signed the package.
    $signer = @(Get-Content -LiteralPath $FilePath | Where-Object { $_ -match '^Signer:\s*(.+)$' } | ForEach-Object { $Matches[1] })
    $certificate = if ($signer.Count) { [pscustomobject]@{ Subject = $signer[0] } } else { $null }
    [pscustomobject]@{ Path = $FilePath; Status = $(if ($signer.Count) { 'Valid' } else { 'NotSigned' }); SignerCertificate = $certificate }
}

function Get-PrinterPort {
    [CmdletBinding()] param([string]$Name)
    Use-Machine {
        param($m)
        Need-Spooler $m
        $ports = @($m.ports | Where-Object { -not $Name -or $_.name -eq $Name })
        if ($Name -and $ports.Count -eq 0) { Fail "The port '$Name' was not found." }
        foreach ($p in $ports) { [pscustomobject]@{ Name = $p.name; PrinterHostAddress = $p.host } }
    }
}

function Add-PrinterPort {
    [CmdletBinding()] param([string]$Name, [string]$PrinterHostAddress)
    Use-Machine -Save {
        param($m)
        Need-Spooler $m
        if (@($m.ports | Where-Object { $_.name -eq $Name }).Count) { Fail "The port '$Name' already exists." 'ResourceExists' }
        $m.ports = @($m.ports) + @{ name = $Name; host = $(if ($PrinterHostAddress) { $PrinterHostAddress } else { $null }) }
    }
}

function Get-PrintJob {
    [CmdletBinding()] param([string]$PrinterName)
    Use-Machine {
        param($m)
        Need-Spooler $m
        foreach ($j in @((Find-Queue $m $PrinterName).jobs)) { [pscustomobject]@{ PrinterName = $PrinterName; Id = $j.id; DocumentName = $j.document } }
    }
}

function Remove-PrintJob {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject)
    process {
        $job = $InputObject
        Use-Machine -Save {
            param($m)
            Need-Spooler $m
            $q = Find-Queue $m $job.PrinterName
            $q.jobs = @($q.jobs | Where-Object { $_.id -ne $job.Id })
        }
    }
}

function Get-Service {
    [CmdletBinding()] param([string]$Name)
    Use-Machine { param($m) Need-Service $Name; [pscustomobject]@{ Name = 'Spooler'; Status = $m.spooler } }
}

function Start-Service {
    [CmdletBinding()] param([string]$Name)
    Use-Machine -Save { param($m) Need-Service $Name; $m.spooler = 'Running' }
}

function Restart-Service {
    [CmdletBinding()] param([string]$Name, [switch]$Force)
    Use-Machine -Save { param($m) Need-Service $Name; $m.spooler = 'Running'; $m.spoolerRestarts = [int]$m.spoolerRestarts + 1 }
}

function Get-PnpDevice {
    [CmdletBinding()] param([switch]$PresentOnly, [string]$Class, [string]$InstanceId)
    Use-Machine {
        param($m)
        foreach ($d in $m.devices) {
            if (($PresentOnly -and -not $d.present) -or ($Class -and $d.class -ne $Class) -or ($InstanceId -and $d.id -ne $InstanceId)) { continue }
            [pscustomobject]@{ InstanceId = $d.id; FriendlyName = $d.name; Class = $d.class; Status = $d.status; Present = [bool]$d.present
                               HardwareID = @($d.hardwareIds); CompatibleID = @($d.compatibleIds) }
        }
    }
}

function Get-PnpDeviceProperty {
    [CmdletBinding()] param([string]$InstanceId, [string]$KeyName)
    Use-Machine {
        param($m)
        $d = @($m.devices | Where-Object { $_.id -eq $InstanceId })
        if ($d.Count -eq 0) { Fail "The device '$InstanceId' was not found." }
        $data = if ($d[0].properties -and $d[0].properties.ContainsKey($KeyName)) { $d[0].properties[$KeyName] } else { $null }
        [pscustomobject]@{ InstanceId = $InstanceId; KeyName = $KeyName; Data = $data }
    }
}

function Set-DeviceStatus([string]$InstanceId, [string]$Status) {
    Use-Machine -Save {
        param($m)
        $d = @($m.devices | Where-Object { $_.id -eq $InstanceId })
        if ($d.Count -eq 0) { Fail "The device '$InstanceId' was not found." }
        $d[0].status = $Status
        if ($Status -eq 'OK') { $d[0].restarts = [int]$d[0].restarts + 1 }
    }
}

function Disable-PnpDevice {
    [CmdletBinding()] param([string]$InstanceId, [switch]$Confirm)
    Set-DeviceStatus $InstanceId 'Error'
}

function Enable-PnpDevice {
    [CmdletBinding()] param([string]$InstanceId, [switch]$Confirm)
    Set-DeviceStatus $InstanceId 'OK'
}

function Get-CimInstance {
    [CmdletBinding()] param([string]$ClassName)
    Use-Machine {
        param($m)
        if ($ClassName -ne 'Win32_Printer') { Fail "Invalid class '$ClassName'." 'InvalidType' }
        Need-Spooler $m
        foreach ($q in $m.printers) { Show-Queue $q $m } }
}

function Set-CimInstance {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject, [hashtable]$Property)
    process {
        $name = $InputObject.Name
        Use-Machine -Save {
            param($m)
            $q = Find-Queue $m $name
            if ($Property.ContainsKey('WorkOffline')) { $q.offline = [bool]$Property.WorkOffline }
        }
    }
}

function Invoke-CimMethod {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject, [string]$MethodName)
    process {
        $name = $InputObject.Name
        Use-Machine -Save {
            param($m)
            $q = Find-Queue $m $name
            switch ($MethodName) {
                'SetDefaultPrinter' { $m.defaultPrinter = $q.name }
                'Resume' { $q.status = [int]$q.status -band -bnot 0x1 }
                'PrintTestPage' { Send-Page $m $q 'Windows test page' }
                default { Fail "No method '$MethodName'." 'InvalidOperation' }
            }
            [pscustomobject]@{ ReturnValue = 0 }
        }
    }
}

function Get-NetAdapter {
    [CmdletBinding()] param([switch]$Physical)
    # The network namespace's own interfaces (a veth or ethernet link is wired), loopback left out.
    foreach ($l in (ip -j link show | ConvertFrom-Json)) {
        if ($l.ifname -eq 'lo') { continue }
        [pscustomobject]@{ Name = $l.ifname; ifIndex = $l.ifindex; MediaType = '802.3'
                           Status = $(if ($l.operstate -eq 'UP' -or $l.flags -contains 'LOWER_UP') { 'Up' } else { 'Disconnected' }) }
    }
}

function Get-NetIPAddress {
    [CmdletBinding()] param([int]$InterfaceIndex, [string]$AddressFamily)
    foreach ($l in (ip -j -4 addr show | ConvertFrom-Json)) {
        if ($InterfaceIndex -and $l.ifindex -ne $InterfaceIndex) { continue }
        foreach ($a in $l.addr_info) { [pscustomobject]@{ InterfaceIndex = $l.ifindex; IPAddress = $a.local; PrefixLength = $a.prefixlen } }
    }
}

function Find-Link([int]$Index) {
    $link = @(ip -j link show | ConvertFrom-Json | Where-Object { $_.ifindex -eq $Index })
    if ($link.Count -eq 0) { Fail "No network adapter $Index." }
    $link[0].ifname
}

function New-NetIPAddress {
    [CmdletBinding()] param([int]$InterfaceIndex, [string]$IPAddress, [int]$PrefixLength, [bool]$SkipAsSource)
    Use-Machine { param($m) $dev = Find-Link $InterfaceIndex; ip addr add "$IPAddress/$PrefixLength" dev $dev 2>&1 | Out-Null; if ($LASTEXITCODE) { Fail "The address $IPAddress could not be added." 'InvalidOperation' } }
}

function Remove-NetIPAddress {
    [CmdletBinding()] param([int]$InterfaceIndex, [string]$IPAddress, [switch]$Confirm)
    Use-Machine {
        param($m)
        $dev = Find-Link $InterfaceIndex
        $prefix = @(Get-NetIPAddress -InterfaceIndex $InterfaceIndex | Where-Object IPAddress -eq $IPAddress)
        if ($prefix.Count -eq 0) { Fail "The address $IPAddress is not on adapter $InterfaceIndex." }
        ip addr del "$IPAddress/$($prefix[0].PrefixLength)" dev $dev 2>&1 | Out-Null
    }
}

function Get-NetNeighbor {
    [CmdletBinding()] param([string]$AddressFamily)
    foreach ($n in (ip -j -4 neigh show | ConvertFrom-Json)) {
        [pscustomobject]@{ IPAddress = $n.dst; State = $(if (@($n.state) -contains 'FAILED') { 'Unreachable' } else { 'Reachable' }) }
    }
}

$script:Psf = 'http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework'
$script:Psk = 'http://schemas.microsoft.com/windows/2003/08/printing/printschemakeywords'

function Find-Driver($m, [string]$Name) {
    $d = @($m.drivers | Where-Object { $_.name -eq $Name })
    if ($d.Count -eq 0) { Fail "The driver '$Name' is not installed." }
    $d[0]
}

function Get-Ticket($q) {
    # A queue that was never set prints on its driver's first paper size, upright.
    if (-not $q.ticket) { $q.ticket = @{ w = $null; h = $null; orientation = 'Portrait'; media = $null; margins = $null } }
    $q.ticket
}

function Send-Page($m, $q, [string]$Text) {
    # A queue that is offline or out of paper keeps the job; otherwise the page lands in printed.txt beside the state.
    if ($q.offline -or ([int]$q.status -band 0x10)) { $q.jobs = @($q.jobs) + @{ id = [int](@($q.jobs | ForEach-Object id | Measure-Object -Maximum).Maximum) + 1; document = $Text.Split("`n")[0] }; return }
    $t = Get-Ticket $q
    $d = Find-Driver $m $q.driver
    $w = if ($t.w) { $t.w } else { $d.paperSizes[0].w }
    $h = if ($t.h) { $t.h } else { $d.paperSizes[0].h }
    $head = "==== $(Get-Date -Format 'yyyy-MM-dd HH:mm:ss') · $($q.name) · $w x $h mm · $($t.orientation) · $(if ($t.media) { $t.media } else { 'driver media' }) ===="
    Add-Content -LiteralPath (Join-Path (Split-Path $env:CAIMAYIN_STUB_MACHINE) 'printed.txt') -Value ($head, $Text, '') -Encoding utf8
}

function Get-PrintConfiguration {
    [CmdletBinding()] param([string]$PrinterName)
    Use-Machine {
        param($m)
        Need-Spooler $m
        $q = Find-Queue $m $PrinterName
        $d = Find-Driver $m $q.driver
        $t = Get-Ticket $q
        $w = if ($t.w) { $t.w } else { $d.paperSizes[0].w }
        $h = if ($t.h) { $t.h } else { $d.paperSizes[0].h }
        $size = { param($n, $w, $h) "<psf:Option name='$n'><psf:ScoredProperty name='psk:MediaSizeWidth'><psf:Value>$([int]($w * 1000))</psf:Value></psf:ScoredProperty><psf:ScoredProperty name='psk:MediaSizeHeight'><psf:Value>$([int]($h * 1000))</psf:Value></psf:ScoredProperty></psf:Option>" }
        $ticket = "<psf:PrintTicket xmlns:psf='$script:Psf' xmlns:psk='$script:Psk' version='1'><psf:Feature name='psk:PageMediaSize'>$(& $size 'psk:CustomMediaSize' $w $h)</psf:Feature>" +
            "<psf:Feature name='psk:PageOrientation'><psf:Option name='psk:$($t.orientation)'/></psf:Feature>" +
            $(if ($t.media) { "<psf:Feature name='psk:PageMediaType'><psf:Option name='psk:$($t.media)'/></psf:Feature>" }) +
            ((@($t.margins | Where-Object { $_ }) | ForEach-Object { "<psf:ParameterInit name='psk:PageMargin$($_.side)'><psf:Value>$($_.value)</psf:Value></psf:ParameterInit>" }) -join '') +
            '</psf:PrintTicket>'
        $caps = "<psf:PrintCapabilities xmlns:psf='$script:Psf' xmlns:psk='$script:Psk' version='1'><psf:Feature name='psk:PageMediaSize'>" +
            (@($d.paperSizes | ForEach-Object { & $size "ns0000:$($_.name)" $_.w $_.h }) -join '') + '</psf:Feature>' +
            "<psf:Feature name='psk:PageOrientation'>" + (@($d.orientations | ForEach-Object { "<psf:Option name='psk:$_'/>" }) -join '') + '</psf:Feature>' +
            "<psf:Feature name='psk:PageMediaType'>" + (@($d.mediaTypes | ForEach-Object { "<psf:Option name='psk:$_'/>" }) -join '') + '</psf:Feature></psf:PrintCapabilities>'
        [pscustomobject]@{ PrinterName = $q.name; PrintTicketXML = $ticket; PrintCapabilitiesXML = $caps }
    }
}

function Set-PrintConfiguration {
    [CmdletBinding()] param([string]$PrinterName, [string]$PrintTicketXml)
    # The driver keeps what it supports: a size it offers (or any size when it takes custom sizes), its
    # orientations and media types, margins when it has them; anything else is refused with an error.
    Use-Machine -Save {
        param($m)
        Need-Spooler $m
        $q = Find-Queue $m $PrinterName
        $d = Find-Driver $m $q.driver
        $t = Get-Ticket $q
        $ns = @{ psf = $script:Psf; psk = $script:Psk }
        $x = [xml]$PrintTicketXml
        $value = { param($path) $n = Select-Xml -Xml $x -XPath $path -Namespace $ns | Select-Object -First 1; if ($n) { $n.Node.InnerText } }
        $option = { param($feature) $n = Select-Xml -Xml $x -XPath "//psf:Feature[@name='psk:$feature']/psf:Option" -Namespace $ns | Select-Object -First 1; if ($n) { $n.Node.GetAttribute('name') -replace '^psk:', '' } }
        $refused = @()
        $w = & $value "//psf:ScoredProperty[@name='psk:MediaSizeWidth']/psf:Value"
        $h = & $value "//psf:ScoredProperty[@name='psk:MediaSizeHeight']/psf:Value"
        if ($w) {
            $w = [double]$w / 1000; $h = [double]$h / 1000
            if ($d.customSizes -or @($d.paperSizes | Where-Object { $_.w -eq $w -and $_.h -eq $h }).Count) { $t.w = $w; $t.h = $h } else { $refused += "size $w x $h mm" }
        }
        $turn = & $option 'PageOrientation'
        if ($turn) { if (@($d.orientations) -contains $turn) { $t.orientation = $turn } else { $refused += "orientation $turn" } }
        $media = & $option 'PageMediaType'
        if ($media) { if (@($d.mediaTypes) -contains $media) { $t.media = $media } else { $refused += "media $media" } }
        $margins = @(Select-Xml -Xml $x -XPath "//psf:ParameterInit[starts-with(@name, 'psk:PageMargin')]" -Namespace $ns | ForEach-Object { @{ side = $_.Node.GetAttribute('name').Substring(14); value = $_.Node.InnerText } })
        if ($margins.Count) { if ($d.margins) { $t.margins = $margins } else { $refused += 'margins' } }
        if ($refused.Count) { $script:Refused = 'The driver does not support: ' + ($refused -join ', ') }
    }
    if ($script:Refused) { $message = $script:Refused; $script:Refused = $null; Write-Error -Message $message -Category InvalidArgument }
}

function Out-Printer {
    [CmdletBinding()] param([Parameter(ValueFromPipeline)]$InputObject, [string]$Name)
    begin { $lines = @() }
    process { $lines += [string]$InputObject }
    end { Use-Machine -Save { param($m) Need-Spooler $m; Send-Page $m (Find-Queue $m $Name) ($lines -join "`n") } }
}

function New-ScheduledTaskAction {
    [CmdletBinding()] param([string]$Execute, [string]$Argument)
    [pscustomobject]@{ Execute = $Execute; Arguments = $Argument }
}

function New-ScheduledTaskPrincipal {
    [CmdletBinding()] param([string]$UserId, [string]$RunLevel)
    [pscustomobject]@{ UserId = $UserId; RunLevel = $RunLevel }
}

function Register-ScheduledTask {
    [CmdletBinding()] param([string]$TaskName, $Action, $Principal, [switch]$Force)
    Use-Machine -Save {
        param($m)
        if (-not $Force -and @($m.tasks | Where-Object { $_.name -eq $TaskName }).Count) { Fail "The task '$TaskName' already exists." 'ResourceExists' }
        $m.tasks = @($m.tasks | Where-Object { $_.name -ne $TaskName }) + @{ name = $TaskName; execute = $Action.Execute; arguments = $Action.Arguments; user = $Principal.UserId; runLevel = $Principal.RunLevel }
    }
    [pscustomobject]@{ TaskName = $TaskName; State = 'Ready' }
}

function Unregister-ScheduledTask {
    [CmdletBinding()] param([string]$TaskName, [switch]$Confirm)
    Use-Machine -Save {
        param($m)
        if (-not @($m.tasks | Where-Object { $_.name -eq $TaskName }).Count) { Fail "The task '$TaskName' was not found." }
        $m.tasks = @($m.tasks | Where-Object { $_.name -ne $TaskName })
    }
}

function Start-ScheduledTask {
    [CmdletBinding()] param([string]$TaskName)
    # The task's program really runs: a Windows program (.exe) under mono.
    $task = Use-Machine {
        param($m)
        $t = @($m.tasks | Where-Object { $_.name -eq $TaskName })
        if ($t.Count -eq 0) { Fail "The task '$TaskName' was not found." }
        $t[0]
    }
    if (-not $task) { return }
    $exe, $rest = if ($task.execute -like '*.exe') { 'mono', @($task.execute) } else { $task.execute, @() }
    Start-Process -FilePath $exe -ArgumentList (@($rest) + @($task.arguments -split ' ')) | Out-Null
}
