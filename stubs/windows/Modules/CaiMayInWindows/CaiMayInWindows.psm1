# Stand-in for the Windows cmdlets the program's scripts call (PrintManagement, PnpDevice, CIM, services,
# NetAdapter, pnputil, Authenticode), for machines without Windows (DESIGN §3.1). Each does the real thing on a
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
        if (-not @($m.drivers | Where-Object { $_.name -eq $Name }).Count) { $m.drivers = @($m.drivers) + @{ name = $Name; inf = $package[-1].published } }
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
                default { Fail "No method '$MethodName'." 'InvalidOperation' }
            }
            [pscustomobject]@{ ReturnValue = 0 }
        }
    }
}

function Get-NetAdapter {
    [CmdletBinding()] param([switch]$Physical)
    # The network namespace's own interfaces, loopback left out.
    foreach ($l in (ip -j link show | ConvertFrom-Json)) {
        if ($l.ifname -eq 'lo') { continue }
        [pscustomobject]@{ Name = $l.ifname; ifIndex = $l.ifindex; Status = $(if ($l.operstate -eq 'UP' -or $l.flags -contains 'UP') { 'Up' } else { 'Disconnected' }); MacAddress = $l.address }
    }
}
