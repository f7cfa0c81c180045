# Sample PowerShell step: creates or removes the local account the kiosk runs as. The installer
# hands every Config value of installation-definition.json in as an environment variable, the
# password typed on the password page among them. Any error record fails the step.
param([switch]$Uninstall)

$userName = $env:KioskUserName

if ($Uninstall) {
    net.exe user $userName *> $null
    if ($LASTEXITCODE -eq 0) { net.exe user $userName /delete }
    return
}

if ([string]::IsNullOrEmpty($env:KioskUserPassword)) {
    Write-Error "KioskUserPassword is empty: the kiosk user needs a password"
    return
}

net.exe user $userName $env:KioskUserPassword /add
