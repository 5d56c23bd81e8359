# Stand-in for Haze Recomp's game preparation, which downloads RPCS3 and PS3 firmware and prepares the game: it checks
# that -Iso is an ISO 9660 image, copies it into the install folder and writes launcher.ini naming it. It downloads nothing.
param([string]$Iso, [string]$InstallDirectory, [switch]$DownloadFirmware, [switch]$NoGui)
Write-Output "Checking the disc image..."
$header = New-Object byte[] 5
$stream = [IO.File]::OpenRead($Iso)
$stream.Position = 32769
$read = $stream.Read($header, 0, 5)
$stream.Close()
if ([Text.Encoding]::ASCII.GetString($header, 0, $read) -ne 'CD001') { [Console]::Error.WriteLine("Not an ISO 9660 disc image: $Iso"); exit 1 }
Write-Output "Copying the game image..."
Copy-Item -LiteralPath $Iso -Destination (Join-Path $InstallDirectory 'BLUS30094.iso')
Set-Content -LiteralPath (Join-Path $InstallDirectory 'launcher.ini') -Value 'Image=BLUS30094.iso'
