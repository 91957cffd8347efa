# Mounts the Office image ($env:WW_OFFICE_ISO), runs its setup, dismounts it and exits with
# setup's exit code.
$ErrorActionPreference = 'Stop'
$volume = Mount-DiskImage -ImagePath $env:WW_OFFICE_ISO -PassThru | Get-Volume
try { $code = (Start-Process -FilePath "$($volume.DriveLetter):\setup.exe" -Wait -PassThru).ExitCode }
finally { Dismount-DiskImage -ImagePath $env:WW_OFFICE_ISO | Out-Null }
exit $code
