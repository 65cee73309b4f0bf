# Prints the service account's user variable as it is stored.
param([string]$Name)
Write-Output ([Environment]::GetEnvironmentVariable($Name, 'User'))
