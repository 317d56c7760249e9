# Stand-in module for the Windows cmdlets the program calls (see CaiMayInWindows.psm1).
@{
    RootModule = 'CaiMayInWindows.psm1'
    ModuleVersion = '1.0'
    GUID = 'a6f0f3a4-3a63-4e1b-9a0c-4c1f1d2b7e11'
    FunctionsToExport = @('Get-Printer', 'Add-Printer', 'Remove-Printer', 'Rename-Printer', 'Set-Printer', 'Get-PrinterPort',
        'Add-PrinterPort', 'Get-PrintJob', 'Remove-PrintJob', 'Get-Service', 'Start-Service', 'Restart-Service', 'Get-PnpDevice',
        'Get-PnpDeviceProperty', 'Disable-PnpDevice', 'Enable-PnpDevice', 'Get-CimInstance', 'Set-CimInstance', 'Invoke-CimMethod',
        'Get-NetAdapter', 'Get-NetIPAddress', 'New-NetIPAddress', 'Remove-NetIPAddress', 'Get-NetNeighbor',
        'Get-PrintConfiguration', 'Set-PrintConfiguration', 'Out-Printer', 'Get-PrinterDriver', 'Add-PrinterDriver', 'pnputil',
        'Get-AuthenticodeSignature', 'New-ScheduledTaskAction', 'New-ScheduledTaskPrincipal', 'Register-ScheduledTask',
        'Unregister-ScheduledTask', 'Start-ScheduledTask')
    CmdletsToExport = @()
    AliasesToExport = @()
}
