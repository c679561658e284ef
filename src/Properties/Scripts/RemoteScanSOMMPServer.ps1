# RemoteScanSOMMPServer: runs on a SCOM management server (Invoke-Command -FilePath, no argument) and
# writes one object with the machine's ComputerName, ComputerDomain, ComputerIPAddress, OSName and
# OSVersion and the installed version of each of the five product management packs, read from the
# DisplayVersion of its Uninstall entry ('' when it is not installed).

function Get-ManagementPackVersion([string]$displayName)
{
    $paths = @(
        'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*',
        'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*'
    )
    $entry = Get-ItemProperty -Path $paths -ErrorAction SilentlyContinue |
        Where-Object { $_.DisplayName -like $displayName -and $_.DisplayVersion } | Select-Object -First 1
    if ($entry) { [string]$entry.DisplayVersion } else { '' }
}

$os = Get-CimInstance -ClassName Win32_OperatingSystem
$computer = Get-CimInstance -ClassName Win32_ComputerSystem
$domain = ''
if ($computer.PartOfDomain) { $domain = $computer.Domain }
$addresses = [string[]]@(Get-CimInstance -ClassName Win32_NetworkAdapterConfiguration -Filter 'IPEnabled = True' |
    ForEach-Object { $_.IPAddress } | Where-Object { $_ -match '^\d+\.\d+\.\d+\.\d+$' })

[pscustomobject]@{
    ComputerName      = $env:COMPUTERNAME
    ComputerDomain    = $domain
    ComputerIPAddress = $addresses
    OSName            = $os.Caption
    OSVersion         = $os.Version
    SCOMMPXSVersion   = Get-ManagementPackVersion 'Obrotro SCOM Management Pack for XenServer*'
    SCOMMPSTVersion   = Get-ManagementPackVersion 'Obrotro SCOM Management Pack for StoreFront*'
    SCOMMPLSVersion   = Get-ManagementPackVersion 'Obrotro SCOM Management Pack for License Server*'
    SCOMMPXAXDVersion = Get-ManagementPackVersion 'Obrotro SCOM Management Pack for the site*'
    SCOMMPPVSVersion  = Get-ManagementPackVersion 'Obrotro SCOM Management Pack for Provisioning Services*'
}
