# Stand-in for the release folder's uninstall script, run by SarSetup through PowerShell.
# -SarHost: stops SarHost, removes its autostart entry (HKCU Run, in Mono's registry store) and
# deletes it. -SarAsio: puts SarAsio_x64.dll.orig back in place of the modified SarAsio_x64.dll.
param([switch]$SarAsio, [switch]$SarHost)

if ($SarHost) {
    $folder = Join-Path $env:LOCALAPPDATA 'SarHost'
    $exe = Join-Path $folder 'SarHost.exe'
    if (Test-Path $exe) { & $exe --stop } else { & (Join-Path $PSScriptRoot 'SarHost.exe') --stop }
    Write-Output '已停止 SarHost。'

    $values = Join-Path $HOME '.mono/registry/CurrentUser/software/microsoft/windows/currentversion/run/values.xml'
    if (Test-Path $values) {
        [xml]$xml = Get-Content $values -Raw
        $xml.DocumentElement.SelectNodes("value[@name='SarHost']") | ForEach-Object { $null = $xml.DocumentElement.RemoveChild($_) }
        $xml.Save($values)
    }
    Write-Output '已取消登入時自動啟動 SarHost。'
    if (Test-Path $folder) { Remove-Item $folder -Recurse -Force }
    Write-Output "已刪除 $folder。"
}

if ($SarAsio) {
    $dll = Join-Path $env:ProgramFiles 'Synchronous Audio Router/SarAsio_x64.dll'
    if (-not (Test-Path "$dll.orig")) { Write-Output "失敗：找不到原版備份 $dll.orig。"; exit 1 }
    Move-Item "$dll.orig" $dll -Force
    Write-Output "已還原官方原版 SarAsio：$dll。"
}
exit 0
