#!/usr/bin/env bash
# What the tests need on a Debian machine, as root: Mono and Xvfb (Windows Forms), gcc (the LogonUser stand-in),
# an sshd with the tests' own user and the attr tools (Linux attributes over SSH), and the SQL Server stand-in.
set -e
cd "$(dirname "$0")/.."
apt-get update -qq
apt-get install -y -qq --no-install-recommends mono-devel xvfb xauth gcc openssh-server attr >/dev/null
id ddcssh >/dev/null 2>&1 || useradd -m ddcssh
echo 'ddcssh:Ddc-Ssh-1' | chpasswd
mkdir -p /run/sshd
pgrep -x sshd >/dev/null || /usr/sbin/sshd
pgrep -f stubs/sqlserver.py >/dev/null || nohup python3 stubs/sqlserver.py --password Ddc-Sql-1 >/tmp/sqlserver-stand-in.log 2>&1 &
until grep -q listening /tmp/sqlserver-stand-in.log 2>/dev/null; do sleep 0.2; done
