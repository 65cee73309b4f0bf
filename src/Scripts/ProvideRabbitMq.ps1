# Dot-sourced by the RabbitMQ scripts: sets RABBITMQ_BASE to the installation's broker folder and
# $rabbitMqCtl to its rabbitmqctl.bat.
$erlSrvKey = 'HKLM:\SOFTWARE\Ericsson\Erlang\ErlSrv\1.1\RabbitMQ_SiPassintegrated'
$env:RABBITMQ_BASE = (Get-ItemProperty -Path $erlSrvKey).WorkDir
$rabbitMqCtl = Get-ChildItem -Path $env:ProgramFiles, ${env:ProgramFiles(x86)} -Filter rabbitmqctl.bat -Recurse -ErrorAction SilentlyContinue |
    Select-Object -First 1 -ExpandProperty FullName
