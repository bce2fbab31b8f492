# BRIDENIA VPN client updater (Windows PowerShell 5.1). PortalUpdater writes it out; the service runs it as SYSTEM with
# -Portal <https PortalUrl> -ExpectedPublisher <signing thumbprint> -CheckForUpdates. It installs the portal's client
# package only if it is newer (with -CheckForUpdates), has the offered SHA-256 and a valid signature by ExpectedPublisher.
# It keeps its files beside itself, in the folder PortalUpdater protects (Private\Updater), so that no user can prepare or
# swap them: BRIDENIA-VPN.msi, BRIDENIA-VPN.download.msi, repair.log, repair.log.previous, msi-install.log, update-check.txt.
param(
    [Parameter(Mandatory)][string]$Portal,
    [Parameter(Mandatory)][string]$ExpectedPublisher,
    [switch]$CheckForUpdates
)
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
$cache = $PSScriptRoot
$log = Join-Path $cache 'repair.log'
$download = Join-Path $cache 'BRIDENIA-VPN.download.msi'
$msi = Join-Path $cache 'BRIDENIA-VPN.msi'
if ((Test-Path -LiteralPath $log) -and (Get-Item -LiteralPath $log).Length -gt 1MB) { Move-Item -LiteralPath $log -Destination "$log.previous" -Force }

function Write-Log([string]$Message) { Add-Content -LiteralPath $log -Encoding UTF8 -Value ('{0:yyyy-MM-dd HH:mm:ss} {1}' -f (Get-Date), $Message) }
function Write-Outcome([string]$Decision) {
    Write-Log $Decision
    Set-Content -LiteralPath (Join-Path $cache 'update-check.txt') -Encoding UTF8 -Value @(
        ('Time: {0:yyyy-MM-dd HH:mm:ss}' -f (Get-Date)), "Installed version: $installed", "Offered version: $offered", "Decision: $Decision")
}

$installed = 'unknown'; $offered = 'none'
try {
    Write-Log "Update check against $Portal (CheckForUpdates: $CheckForUpdates)."
    $base = $null
    if (-not [Uri]::TryCreate($Portal.TrimEnd('/') + '/', [UriKind]::Absolute, [ref]$base) -or $base.Scheme -ne 'https') { throw 'The portal URL must be an absolute https URL.' }
    if ($ExpectedPublisher -notmatch '^[0-9A-Fa-f]{40}$') { throw 'ExpectedPublisher must be a 40-character certificate thumbprint.' }
    [Net.ServicePointManager]::SecurityProtocol = [Net.ServicePointManager]::SecurityProtocol -bor [Net.SecurityProtocolType]::Tls12

    $installedVersion = $null
    $service = Get-CimInstance -ClassName Win32_Service -Filter "Name='BrideniaVpnGuardian'"
    if ($service -and $service.PathName) {
        $exe = if ($service.PathName -match '^\s*"([^"]+)"') { $Matches[1] } elseif ($service.PathName -match '^\s*(.+?\.exe)\b') { $Matches[1] } else { $service.PathName.Trim() }
        $info = (Get-Item -LiteralPath $exe).VersionInfo
        $installedVersion = New-Object Version $info.FileMajorPart, $info.FileMinorPart, $info.FileBuildPart, $info.FilePrivatePart
        $installed = $installedVersion.ToString()
    }
    Write-Log "Installed version: $installed."

    try { $latest = Invoke-RestMethod -Uri (New-Object Uri $base, 'api/client/latest') -Method Get -UseBasicParsing -TimeoutSec 30 }
    catch [Net.WebException] {
        if ($_.Exception.Response -and [int]$_.Exception.Response.StatusCode -eq 404) { Write-Outcome 'No client package is offered by the portal.'; exit 0 }
        throw
    }
    $offeredVersion = [Version][string]$latest.version
    $offered = $offeredVersion.ToString()
    $sha256 = [string]$latest.sha256
    if ($sha256 -notmatch '^[0-9A-Fa-f]{64}$') { throw 'The portal offered no valid SHA-256 for the package.' }
    $package = New-Object Uri $base, ([string]$latest.url)
    if ($package.Scheme -ne 'https') { throw "The package URL $package is not https." }
    if ($CheckForUpdates -and -not ($installedVersion -and $offeredVersion -gt $installedVersion)) {
        Write-Outcome $(if ($installedVersion) { 'Up to date; nothing to install.' } else { 'Installed version unknown; nothing installed.' })
        exit 0
    }

    Write-Log "Downloading $offered from $package."
    if (Test-Path -LiteralPath $download) { Remove-Item -LiteralPath $download -Force }
    Invoke-WebRequest -Uri $package -OutFile $download -UseBasicParsing -TimeoutSec 900
    $hash = (Get-FileHash -LiteralPath $download -Algorithm SHA256).Hash
    if ($hash -ne $sha256) { throw "The package SHA-256 $hash is not the offered $sha256." }
    $signature = Get-AuthenticodeSignature -LiteralPath $download
    if ($signature.Status -ne 'Valid') { throw "The package signature is not valid: $($signature.Status) $($signature.StatusMessage)" }
    if (-not $signature.SignerCertificate -or $signature.SignerCertificate.Thumbprint -ne $ExpectedPublisher) {
        throw "The package is signed by $($signature.SignerCertificate.Thumbprint), not by the expected publisher $ExpectedPublisher."
    }
    Move-Item -LiteralPath $download -Destination $msi -Force
    Write-Log "Package verified (SHA-256 $hash, signer $ExpectedPublisher). Installing $msi."
    $installLog = Join-Path $cache 'msi-install.log'
    $process = Start-Process -FilePath (Join-Path $env:SystemRoot 'System32\msiexec.exe') -Wait -PassThru `
        -ArgumentList @('/i', "`"$msi`"", '/qn', '/norestart', '/L*v', "`"$installLog`"")
    Write-Log "msiexec exit code: $($process.ExitCode)."
    if ($process.ExitCode -notin 0, 3010) { throw "msiexec failed with exit code $($process.ExitCode); see $installLog." }
    Write-Outcome $(if ($process.ExitCode -eq 3010) { "Installed $offered; Windows needs a restart to finish it." } else { "Installed $offered." })
    exit 0
}
catch {
    $reason = $_.Exception.Message
    if (Test-Path -LiteralPath $download) { Remove-Item -LiteralPath $download -Force -ErrorAction SilentlyContinue }
    Write-Outcome "Failed: $reason"
    exit 1
}
