param([string]$Name, [string]$Value)
& "$PSScriptRoot\EncryptAndWriteToEnvironment.ps1" $Name $Value
