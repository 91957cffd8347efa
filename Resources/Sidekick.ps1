# Runs the staged Sidekick installer ($env:WW_SIDEKICK_EXE) as SYSTEM through a scheduled task,
# enrolling with the deployment.json beside it. When the installer outlives the wait limit the task
# is kept and the script exits 61; otherwise the task is removed and its exit code returned.
$ErrorActionPreference = 'Stop'
$config = Join-Path (Split-Path $env:WW_SIDEKICK_EXE) 'deployment.json'
$name = 'IxsaVex Sidekick ' + [guid]::NewGuid().ToString('N')
$action = New-ScheduledTaskAction -Execute $env:WW_SIDEKICK_EXE -Argument "-Silent -Config `"$config`""
$principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest
Register-ScheduledTask -TaskName $name -Action $action -Principal $principal | Out-Null
Start-ScheduledTask -TaskName $name
$deadline = (Get-Date).AddMinutes(15)
do { Start-Sleep -Seconds 5 } while ((Get-ScheduledTask -TaskName $name).State -eq 'Running' -and (Get-Date) -lt $deadline)
if ((Get-ScheduledTask -TaskName $name).State -eq 'Running') { exit 61 }
$code = (Get-ScheduledTaskInfo -TaskName $name).LastTaskResult
Unregister-ScheduledTask -TaskName $name -Confirm:$false
exit $code
