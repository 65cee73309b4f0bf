# The default instance keeps its data under the account's own folder, not RABBITMQ_BASE.
. "$PSScriptRoot\ProvideRabbitMq.ps1"
Remove-Item Env:\RABBITMQ_BASE
& $rabbitMqCtl delete_user guest
