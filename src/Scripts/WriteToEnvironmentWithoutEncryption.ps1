param([string]$Name, [string]$Value)
& "$PSScriptRoot\WriteToEnvironment.ps1" $Name $Value
