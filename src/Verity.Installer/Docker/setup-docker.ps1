# Sets up Docker for the Verity Installer on Windows. Run elevated by DockerSetup:
#   setup-docker.ps1 -StatusFile PATH -User DOMAIN\name
# Writes its progress to the status file as DockerSetupState's JSON (phase, step, percent, problem, detail).
param(
    [Parameter(Mandatory = $true)][string]$StatusFile,
    [Parameter(Mandatory = $true)][string]$User
)

$ErrorActionPreference = 'Stop'

function Write-Status([string]$Phase, [string]$Step = $null, [string]$Problem = $null, [string]$Detail = $null) {
    @{ phase = $Phase; step = $Step; percent = $null; problem = $Problem; detail = $Detail } |
        ConvertTo-Json -Compress | Set-Content -Path $StatusFile -Encoding UTF8
}

try {
    Write-Status 'running' 'check'
    $restartNeeded = $false

    # WSL2, which Docker Desktop runs on.
    & wsl.exe --status *> $null
    if ($LASTEXITCODE -ne 0) {
        Write-Status 'running' 'wsl'
        & wsl.exe --install --no-distribution
        if ($LASTEXITCODE -ne 0) { throw "wsl.exe --install failed with exit code $LASTEXITCODE." }
        $restartNeeded = $true
    }

    # Docker Desktop, when it is not installed yet.
    $desktop = @(
        (Join-Path $env:ProgramFiles 'Docker\Docker\Docker Desktop.exe'),
        (Join-Path $env:LOCALAPPDATA 'Programs\Docker\Docker\Docker Desktop.exe')
    ) | Where-Object { Test-Path $_ }
    if (-not $desktop) {
        Write-Status 'running' 'docker'
        & winget.exe install --exact --id Docker.DockerDesktop --silent --accept-package-agreements --accept-source-agreements
        if ($LASTEXITCODE -ne 0) { throw "winget could not install Docker Desktop (exit code $LASTEXITCODE)." }
    }

    # The user may run Docker without administrator rights.
    Write-Status 'running' 'group'
    if (-not (Get-LocalGroupMember -Group 'docker-users' -Member $User -ErrorAction SilentlyContinue)) {
        Add-LocalGroupMember -Group 'docker-users' -Member $User
    }

    if ($restartNeeded) { Write-Status 'restart-needed' } else { Write-Status 'done' }
}
catch {
    Write-Status 'failed' $null 'unexpected' $_.Exception.Message
    exit 1
}
