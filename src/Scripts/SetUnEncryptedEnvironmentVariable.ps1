param([string]$Name, [string]$Value)
& "$PSScriptRoot\WriteToEnvironmentWithoutEncryption.ps1" $Name $Value
