# Prints the service account's user variable, decrypted from its secure string.
param([string]$Name)
$secureValue = ConvertTo-SecureString ([Environment]::GetEnvironmentVariable($Name, 'User'))
$credential = New-Object System.Management.Automation.PSCredential ($Name, $secureValue)
Write-Output $credential.GetNetworkCredential().Password
