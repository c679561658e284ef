# LTSRComponentScanner: runs on the scanned machine (Invoke-Command -FilePath) and writes one object
# per installed product component: LTSRComponent, VersionString and the machine's ComputerName,
# ComputerDomain, ComputerIPAddress, OSName and OSVersion. Components are found in the Uninstall keys
# of the registry, by DisplayName; the version is the DisplayVersion.
# Argument: a hashtable with CallerComputerName (the name the caller used) and CallerProductID.
param([hashtable]$Caller)

# DisplayName pattern, LTSRComponent name, and whether the name takes the _X64/_X86 suffix of the
# registry view the entry is in (the privileged service exists only as 64-bit).
$componentPatterns = @(
    @('Obrotro Broker Service*', 'BrokerService', $true),
    @('Obrotro AD Identity Service*', 'ObrotroADIdentityService', $true),
    @('Obrotro AD Identity PowerShell Snap-In*', 'ObrotroADIdentityServicePowerShellSnapIn', $true),
    @('Obrotro Analytics Service*', 'ObrotroAnalytics', $true),
    @('Obrotro Analytics PowerShell Snap-In*', 'ObrotroAnalyticsPowerShellSnapIn', $true),
    @('Obrotro Broker PowerShell Snap-In*', 'ObrotroBrokerPowerShellSnapIn', $true),
    @('Obrotro Common Commands*', 'ObrotroCommonCommands', $true),
    @('Obrotro Configuration Manager Wake on LAN*', 'ObrotroConfigMgrWOL', $true),
    @('Obrotro Configuration Logging Service*', 'ObrotroConfigurationLoggingService', $true),
    @('Obrotro Configuration Logging PowerShell Snap-In*', 'ObrotroConfigurationLoggingServicePowerShellSnapIn', $true),
    @('Obrotro Configuration Service*', 'ObrotroConfigurationService', $true),
    @('Obrotro Configuration PowerShell Snap-In*', 'ObrotroConfigurationServicePowerShellSnapIn', $true),
    @('Obrotro Delegated Administration Service*', 'ObrotroDelegatedAdministrationService', $true),
    @('Obrotro Delegated Administration PowerShell Snap-In*', 'ObrotroDelegatedAdministrationServicePowerShellSnapIn', $true),
    @('Obrotro Environment Test Service*', 'ObrotroEnvironmentTestService', $true),
    @('Obrotro Environment Test PowerShell Snap-In*', 'ObrotroEnvironmentTestServicePowerShellSnapIn', $true),
    @('Obrotro Host Service*', 'ObrotroHostService', $true),
    @('Obrotro Host PowerShell Snap-In*', 'ObrotroHostServicePowerShellSnapIn', $true),
    @('Obrotro Machine Creation Service*', 'ObrotroMachineCreationService', $true),
    @('Obrotro Machine Creation PowerShell Snap-In*', 'ObrotroMachineCreationServicePowerShellSnapIn', $true),
    @('Obrotro Monitor Service*', 'ObrotroMonitorService', $true),
    @('Obrotro Monitor PowerShell Snap-In*', 'ObrotroMonitorServicePowerShellSnapIn', $true),
    @('Obrotro Storefront Service*', 'ObrotroStorefrontService', $true),
    @('Obrotro Storefront PowerShell Snap-In*', 'ObrotroStorefrontServicePowerShellSnapIn', $true),
    @('Obrotro StoreFront Privileged Administration Service*', 'ObrotroStoreFrontPrivilegeService_X64', $false),
    @('Obrotro XenDesktop PowerShell Module*', 'ObrotroXenDesktopPowerShellModule', $true),
    @('User Profile Manager PowerShell Snap-In*', 'UserProfileManagerSDKSnapIn', $true),
    @('Obrotro Group Policy Management*', 'GPMX', $true),
    @('Obrotro Scout*', 'ObrotroScout', $false),
    @('Obrotro Studio*', 'ObrotroStudio', $false),
    @('Obrotro Director*', 'ObrotroDirector', $false),
    @('Obrotro Universal Print Server*', 'UPS', $false),
    @('Obrotro StoreFront', 'StoreFront', $false),
    @('Obrotro Provisioning Console*', 'PVS_Console', $false),
    @('Obrotro Provisioning Target Device*', 'PVS_TargetDevice', $false),
    @('Obrotro Provisioning Server*', 'PVS_Server', $false),
    @('Obrotro Session Recording Administration*', 'SessionRecording_Admin', $false),
    @('Obrotro Session Recording Agent*', 'SessionRecording_Agent', $false),
    @('Obrotro Session Recording Player*', 'SessionRecording_Player', $false),
    @('Obrotro Profile Management*', 'ProfileManagement', $false),
    @('Obrotro AppDNA*', 'AppDNA', $false),
    @('Obrotro Licensing', 'LicenseServer', $false),
    @('Obrotro HDX RealTime Optimization Pack*', 'HDXRealTimeOptimizationPack', $false),
    @('Obrotro Browser Content Redirection*', 'BrowserContentRedirection', $false),
    @('Obrotro Virtual Delivery Agent*', 'VDA', $false)
)

function Get-LTSRComponent
{
    $os = Get-CimInstance -ClassName Win32_OperatingSystem
    $computer = Get-CimInstance -ClassName Win32_ComputerSystem
    $domain = ''
    if ($computer.PartOfDomain) { $domain = $computer.Domain }
    $addresses = [string[]]@(Get-CimInstance -ClassName Win32_NetworkAdapterConfiguration -Filter 'IPEnabled = True' |
        ForEach-Object { $_.IPAddress } | Where-Object { $_ -match '^\d+\.\d+\.\d+\.\d+$' })

    # A VDA's component depends on the OS: a server OS (ProductType 2 or 3) runs multi-session.
    $vdaName = 'VDA_Workstation'
    if ($os.ProductType -ne 1) { $vdaName = 'VDA_Server' }
    elseif ($os.Caption -like '*Windows 10*') { $vdaName = 'VDA_Win10_Workstation' }

    $views = @(
        @('HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*', '_X64'),
        @('HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*', '_X86')
    )
    $found = @{}
    foreach ($view in $views)
    {
        foreach ($entry in (Get-ItemProperty -Path $view[0] -ErrorAction SilentlyContinue))
        {
            if (-not $entry.DisplayName -or -not $entry.DisplayVersion) { continue }
            foreach ($pattern in $componentPatterns)
            {
                if ($entry.DisplayName -notlike $pattern[0]) { continue }
                $name = $pattern[1]
                if ($name -eq 'VDA') { $name = $vdaName }
                if ($pattern[2]) { $name = $name + $view[1] }
                if (-not $found.ContainsKey($name))
                {
                    $found[$name] = $true
                    [pscustomobject]@{
                        LTSRComponent     = $name
                        VersionString     = [string]$entry.DisplayVersion
                        ComputerName      = $env:COMPUTERNAME
                        ComputerDomain    = $domain
                        ComputerIPAddress = $addresses
                        OSName            = $os.Caption
                        OSVersion         = $os.Version
                    }
                }
                break
            }
        }
    }
}

if ($Caller) { Write-Verbose ("Scan of {0} for {1}" -f $Caller.CallerComputerName, $Caller.CallerProductID) }
Get-LTSRComponent
