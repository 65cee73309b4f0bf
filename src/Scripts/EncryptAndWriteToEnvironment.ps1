# Stores the value as a secure string that only this account can decrypt.
param([string]$Name, [string]$Value)
$encryptedValue = ConvertTo-SecureString $Value -AsPlainText -Force | ConvertFrom-SecureString
& "$PSScriptRoot\WriteToEnvironment.ps1" $Name $encryptedValue
