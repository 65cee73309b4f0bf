param([string]$MongodPath, [string]$ConfigPath)
sc.exe create MongoDB_SiPassintegrated binPath= "`"$MongodPath`" --config `"$ConfigPath`" --service" start= auto
