param([string]$User)
. "$PSScriptRoot\ProvideRabbitMq.ps1"
& $rabbitMqCtl await_startup
Write-Output 'Running'
