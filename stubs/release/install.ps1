# Stand-in for the release folder's install script, run by SarSetup through PowerShell.
# -SarAsio: backs up SAR's SarAsio_x64.dll as SarAsio_x64.dll.orig (once) and puts in the
# modified one beside this script. -SarHost: copies SarHost.exe into the user's local app data,
# registers its autostart entry (HKCU Run, in Mono's registry store) and starts it.
param([switch]$SarAsio, [switch]$SarHost)

if ($SarAsio) {
    $dll = Join-Path $env:ProgramFiles 'Synchronous Audio Router/SarAsio_x64.dll'
    if (-not (Test-Path $dll)) { Write-Output "失敗：找不到 $dll，請先安裝 SAR 0.13.1。"; exit 1 }
    if (-not (Test-Path "$dll.orig")) {
        Copy-Item $dll "$dll.orig"
        Write-Output "已把原版備份成 $dll.orig。"
    }
    Copy-Item (Join-Path $PSScriptRoot 'SarAsio_x64.dll') $dll -Force
    Write-Output "已安裝羊大修正版 SarAsio：$dll。"
}

if ($SarHost) {
    $folder = Join-Path $env:LOCALAPPDATA 'SarHost'
    $exe = Join-Path $folder 'SarHost.exe'
    if (Test-Path $exe) { & $exe --stop }
    $null = New-Item -ItemType Directory -Force $folder
    Copy-Item (Join-Path $PSScriptRoot 'SarHost.exe') $exe -Force
    Write-Output "已複製 SarHost 到 $exe。"

    $run = Join-Path $HOME '.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run'
    $values = Join-Path $run 'values.xml'
    $null = New-Item -ItemType Directory -Force $run
    if (Test-Path $values) { [xml]$xml = Get-Content $values -Raw } else { [xml]$xml = '<values></values>' }
    $xml.DocumentElement.SelectNodes("value[@name='SarHost']") | ForEach-Object { $null = $xml.DocumentElement.RemoveChild($_) }
    $node = $xml.CreateElement('value')
    $node.SetAttribute('name', 'SarHost')
    $node.SetAttribute('type', 'string')
    $node.InnerText = '"' + $exe + '"'
    $null = $xml.DocumentElement.AppendChild($node)
    $xml.Save($values)
    Write-Output '已設定登入時自動啟動 SarHost。'

    Start-Process -FilePath $exe
    Start-Sleep -Milliseconds 500
    if (-not (Get-Process | Where-Object { $_.Path -eq $exe })) { Write-Output '失敗：SarHost 沒有啟動。'; exit 1 }
    Write-Output 'SarHost 已啟動。'
}
exit 0
