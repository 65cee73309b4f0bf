param([string]$User)
. "$PSScriptRoot\ProvideRabbitMq.ps1"
$users = & $rabbitMqCtl list_users -q | ForEach-Object { ($_ -split '\s+')[0] }
if ($users -contains $User) { Write-Output 'Found' } else { Write-Output 'Not Found' }
