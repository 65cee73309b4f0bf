. "$PSScriptRoot\ProvideRabbitMq.ps1"
Write-Output "$env:RABBITMQ_BASE\rabbitmq.config"
