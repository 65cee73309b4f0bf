param([string]$Name, [string]$Value)
[Environment]::SetEnvironmentVariable($Name, $Value, 'User')
