#!/usr/bin/env bash
# Sets up the stand-in host that the tool runs against here; source it (test.sh and start.sh do).
# It installs what is missing, builds the stand-ins and the tool, and resets the installation:
# registry keys, install folder with its version library, rabbitmq.config and mongod.cfg, the
# services (stubs/sc.exe), the service account's environment (stubs/powershell.exe), the broker
# user on Debian's rabbitmq-server and the database stand-in (stubs/MongoDbServer) with its users
# and uum_settings document, all with the known passwords below.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
root=$(dirname "$stubs")
export STUB_HOST=$stubs/host
export MONO_REGISTRY_PATH=$STUB_HOST/registry
export MONO_IOMAP=all
export PATH=$stubs:$PATH
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1
export BROKER_USER=apiuser BROKER_PASSWORD=Broker-Seed-1
export DB_USER=dbuser DB_PASSWORD=Database-Seed-1 DB_NAME=activityfeed
export UUM_OPERATOR=uaaoperator UUM_PASSWORD=Operator-Seed-1

setup_host() {
  set -e
  local try
  if ! command -v mono >/dev/null || ! command -v xvfb-run >/dev/null || ! command -v rabbitmqctl >/dev/null || ! command -v openssl >/dev/null; then
    apt-get update
    DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb rabbitmq-server openssl
  fi

  pkill -f MongoDbServer.exe && sleep 1 || true
  rm -rf "$STUB_HOST"
  local install=$STUB_HOST/install
  mkdir -p "$STUB_HOST/services" "$STUB_HOST/environment" "$install/RabbitMQ" "$install/MongoDB/bin" "$STUB_HOST/tls"

  dotnet build -v q -nologo "$stubs/MongoDbServer/MongoDbServer.csproj" -o "$STUB_HOST/MongoDbServer"
  dotnet build -v q -nologo "$stubs/VersionLibrary/SiPass.Common.csproj" -o "$install/bin"
  dotnet build -v q -nologo "$stubs/VersionLibrary/SiPass.Common.csproj" -o "$STUB_HOST/install-2.76/bin" -p:FileVersion=2.76.0.0 -p:IntermediateOutputPath="$STUB_HOST/obj-2.76/"
  dotnet build -v q -nologo "$root/src/CredentialChangeTool.csproj"

  local mongodb_service='System\CurrentControlSet\Services\MongoDB_SiPassintegrated'
  local image_path="\"$install/MongoDB/bin/mongod.exe\" --config \"$install/MongoDB/mongod.cfg\" --service"
  csharp -e "
    var machine = Microsoft.Win32.Registry.LocalMachine;
    var client = machine.CreateSubKey(@\"SOFTWARE\WOW6432Node\Landis & Staefa\ADVANTAGE\Version4\Client\");
    client.SetValue(\"DefaultServer\", \"SERVER\");
    client.CreateSubKey(@\"ConnectToServer\SERVER\").SetValue(\"AdvantageDirectory\", \"$install\");
    machine.CreateSubKey(@\"SOFTWARE\Ericsson\Erlang\ErlSrv\1.1\RabbitMQ_SiPassintegrated\").SetValue(\"WorkDir\", \"$install/RabbitMQ\");
    machine.CreateSubKey(@\"$mongodb_service\").SetValue(\"ImagePath\", @\"${image_path//\"/\"\"}\");"

  echo '[{rabbitmq_management, [{listener, [{port, 12345}]}]}].' >"$install/RabbitMQ/rabbitmq.config"
  printf '%s\n' 'systemLog:' '  destination: file' "  path: $install/MongoDB/log/mongod.log" 'storage:' "  dbPath: $install/MongoDB/data" \
    'net:' '  port: 27017' '  bindIp: 0.0.0.0' >"$install/MongoDB/mongod.cfg"
  local service
  for service in RabbitMQ_SiPassintegrated RabbitMQ MongoDB_SiPassintegrated Tomcat_SiPassintegrated SiPassServer \
    SiPassintegratedWebUIAPI SiPassintegrated_SiveillanceUserManagement SiPassintegratedUUMInterface \
    SiPassintegratedActivityFeedInterface ActivityFeedService DynamicUIService SiPassintegratedHRAPI \
    SiPassIntegratedManagementStationAPI PacsManagementService "Unified Area Monitoring" AdvOPCServer; do
    echo RUNNING >"$STUB_HOST/services/$service"
  done
  printf '%s' "amqp://$BROKER_USER:$BROKER_PASSWORD@localhost:5672" | base64 -w0 >"$STUB_HOST/environment/SISUITE_ACTIVITY_FEED_BROKER_URL"
  printf '%s' "mongodb://$DB_USER:$DB_PASSWORD@localhost:27017/$DB_NAME?tls=true" | base64 -w0 >"$STUB_HOST/environment/SISUITE_ACTIVITY_FEED_DB_URL"

  if ! rabbitmqctl -q status >/dev/null 2>&1; then rabbitmq-server -detached; fi
  for try in $(seq 60); do rabbitmqctl -q await_startup >/dev/null 2>&1 && break; sleep 1; done
  rabbitmqctl -q await_startup
  rabbitmqctl -q delete_user "$BROKER_USER" >/dev/null 2>&1 || true
  rabbitmqctl -q add_user "$BROKER_USER" "$BROKER_PASSWORD"
  rabbitmqctl -q add_user guest guest >/dev/null 2>&1 || true

  local tls=$STUB_HOST/tls
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=localhost -addext subjectAltName=DNS:localhost \
    -keyout "$tls/key.pem" -out "$tls/cert.pem" 2>/dev/null
  openssl pkcs12 -export -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -passout pass:stub \
    -inkey "$tls/key.pem" -in "$tls/cert.pem" -out "$tls/server.pfx"
  # cert-sync swaps a certificate for one of the same subject by adding, then removing that file.
  rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -noout -subject_hash -in "$tls/cert.pem").0"
  cert-sync --quiet --user "$tls/cert.pem"
  local uum_password
  uum_password=$(csharp -r:"$root/src/bin/Debug/net48/CredentialChangeTool.exe" \
    -e "print(new Siemens.SiPass.Utility.CredentialChangeTool.Uum.UumCrypt().UaaOperatorDetailEncryption(\"$UUM_PASSWORD\"));")
  cat >"$STUB_HOST/mongodb-seed.json" <<JSON
{ "users": [ { "db": "$DB_NAME", "user": "$DB_USER", "pwd": "$DB_PASSWORD" } ],
  "databases": { "$DB_NAME": { "uum_settings": [
    { "Username": "$UUM_OPERATOR", "Password": "$uum_password", "LastConnectStatus": 1, "LastConnectError": "Connected" } ] } } }
JSON
  mono "$STUB_HOST/MongoDbServer/MongoDbServer.exe" "$STUB_HOST/mongodb-seed.json" "$tls/server.pfx" stub >"$STUB_HOST/mongodb.log" 2>&1 &
  for try in $(seq 30); do grep -q listening "$STUB_HOST/mongodb.log" && break; sleep 1; done
  grep -q listening "$STUB_HOST/mongodb.log"
  set +e
}
setup_host
