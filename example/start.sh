#!/bin/bash
# Starts the example site on 127.0.0.1:8080: builds, then runs the SQL Server stand-in (stubs/SqlServer) with
# ForceField.sql and example.sql, Mono's FastCGI server and nginx. "--no-build" skips the build; "stop" stops them.
cd "$(dirname "$0")/.." || exit 1
run=/tmp/security-example
if [ -f $run/pids ]; then
	kill $(cat $run/pids) 2>/dev/null
	[ -f $run/nginx.pid ] && kill $(cat $run/nginx.pid) 2>/dev/null
	rm -f $run/pids
	sleep 1
fi
[ "$1" = stop ] && exit 0
if [ "$1" != --no-build ]; then
	dotnet build Security.slnx -nologo -v q -clp:ErrorsOnly || exit 1
fi
mkdir -p $run example/bin
cp 001_ForceField/bin/Debug/net48/*.dll example/bin/
dotnet stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll --port 14330 --init 001_ForceField/sql/ForceField.sql \
	--init example/example.sql > $run/sqlserver.log 2>&1 &
echo $! > $run/pids
fastcgi-mono-server4 /applications=/:"$PWD/example" /socket=tcp:127.0.0.1:9000 > $run/fastcgi.log 2>&1 &
echo $! >> $run/pids
sed "s#@ROOT@#$PWD/example#g; s#@RUN@#$run#g" example/nginx.conf > $run/nginx.conf
nginx -c $run/nginx.conf || exit 1
for i in $(seq 60); do
	curl -s -o /dev/null -f http://127.0.0.1:8080/login.aspx && break
	sleep 1
done
echo "The example site: http://127.0.0.1:8080/default.aspx (sign in as admin, password admin; change it)"
