#!/usr/bin/env bash
# Starts, in the background on 127.0.0.1, every server the jobs talk to, with the settings that
# the tests and the README's example use; their data and logs go to $SERVERS_DIR. Run as root:
# it adds the local user of the SFTP server.
#   SQL Server stand-in (stubs/sqlserver)  port 14330  user sched     password sched-pw
#   SMS gateway stand-in (stubs/smsgateway) port 8025  user smsuser   password smspw  console console1
#   FTP (python3-pyftpdlib)                 port 2121  user ftpuser   password ftppw
#   SFTP (OpenSSH's sshd)                   port 2222  user sftpuser  password sftppw
#   SMTP (python3-aiosmtpd)                 port 2525  mail in $SERVERS_DIR/mail
# The SFTP server's host key fingerprint is written to $SERVERS_DIR/fingerprint.
set -e
(echo >/dev/tcp/127.0.0.1/14330) 2>/dev/null && { echo "servers already running"; exit 0; }
D=${SERVERS_DIR:-/tmp/scheduler-servers}
S=$(cd "$(dirname "$0")" && pwd)
mkdir -p "$D/sql" "$D/ftp" /run/sshd
id sftpuser >/dev/null 2>&1 || useradd -m sftpuser
echo 'sftpuser:sftppw' | chpasswd
[ -f "$D/hostkey" ] || ssh-keygen -q -t ed25519 -N '' -f "$D/hostkey"
ssh-keygen -lf "$D/hostkey.pub" | cut -d' ' -f2 > "$D/fingerprint"
/usr/sbin/sshd -p 2222 -o ListenAddress=127.0.0.1 -h "$D/hostkey" -o PidFile="$D/sshd.pid" -o PasswordAuthentication=yes
cd "$D"
nohup /usr/bin/python3 "$S/sqlserver/server.py" 14330 "$D/sql" sched sched-pw >sqlserver.log 2>&1 &
nohup /usr/bin/python3 "$S/smsgateway/server.py" 8025 smsuser smspw console1 "$D/sms.txt" >smsgateway.log 2>&1 &
nohup /usr/bin/python3 -m pyftpdlib -i 127.0.0.1 -p 2121 -u ftpuser -P ftppw -d "$D/ftp" -w >ftp.log 2>&1 &
nohup /usr/bin/python3 -m aiosmtpd -n -l 127.0.0.1:2525 -c aiosmtpd.handlers.Mailbox "$D/mail" >smtp.log 2>&1 &
for port in 14330 8025 2121 2222 2525; do
  for i in $(seq 50); do (echo >/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
done
