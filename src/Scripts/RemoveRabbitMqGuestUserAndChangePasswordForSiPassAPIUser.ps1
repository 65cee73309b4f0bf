param([string]$User, [string]$Password)
. "$PSScriptRoot\ProvideRabbitMq.ps1"
& $rabbitMqCtl delete_user guest
& $rabbitMqCtl change_password $User $Password
if ($LASTEXITCODE -eq 0) { Write-Output 'Success' }
