#!/usr/bin/env bash
# Builds GetNews and starts the whole site with its stand-ins, leaving them running.
set -e
cd "$(dirname "$0")"
grep -q ' filter.example' /etc/hosts || echo '127.0.0.1 filter.example' >> /etc/hosts
dotnet build GetNews.slnx -nologo -v q
mkdir -p .run
for pid in .run/*.pid; do [ -f "$pid" ] && kill "$(cat "$pid")" 2>/dev/null || true; done
nginx -p "$PWD/" -c conf/nginx.conf -s stop 2>/dev/null && sleep 1 || true
rm -rf .run/site && cp -r stubs/NewsProxy/site .run/site
start() { name=$1; shift; nohup "$@" > ".run/$name.log" 2>&1 & echo $! > ".run/$name.pid"; }
start sqlserver dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll .run/db \
  NewsDB=src/App_Data/NewsDB.sql Amlspotter=src/App_Data/NewsService.sql Namecheck=src/App_Data/NewsService.sql
start newsproxy dotnet stubs/NewsProxy/bin/Debug/net10.0/NewsProxy.dll .run/site
start fastcgi fastcgi-mono-server4 --applications=/:src --socket=tcp:127.0.0.1:9000
nginx -p "$PWD/" -c conf/nginx.conf
for port in 1433 3128 9000 8080; do
  for i in $(seq 100); do (exec 3<>"/dev/tcp/127.0.0.1/$port") 2>/dev/null && break; sleep 0.2; done
done
echo "GetNews is running:"
for page in WebForm1.aspx WebForm2.aspx WebForm3.aspx WebForm4.aspx News.svc; do echo "  http://127.0.0.1:8080/$page"; done
