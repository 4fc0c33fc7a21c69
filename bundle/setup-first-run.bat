@echo off
rem Setup pertama kali: dijalankan oleh Control Panel dengan root bundle sebagai %1.
rem Writes the Apache config for this root, then waits for the MySQL that the panel starts on
rem port 3307 and creates the app's account and database as root (empty password after
rem --initialize-insecure). The database is created last, so its folder means setup is complete.
set "ROOT=%~1"
set "CONF=%ROOT%\bin\apache\conf"
> "%CONF%\httpd.conf" echo Define ROOT "%ROOT:\=/%"
type "%CONF%\httpd.conf.template" >> "%CONF%\httpd.conf"
if not exist "%ROOT%\htdocs" mkdir "%ROOT%\htdocs"

set TRIES=0
:tunggu_mysql
"%ROOT%\bin\mysql\bin\mysql.exe" -u root -h 127.0.0.1 -P 3307 -e "CREATE USER IF NOT EXISTS 'cbtadmin'@'localhost' IDENTIFIED BY 'CHANGE_ME'; GRANT ALL PRIVILEGES ON cbt_brivaria_v4.* TO 'cbtadmin'@'localhost'; CREATE DATABASE IF NOT EXISTS cbt_brivaria_v4;" >nul 2>&1
if exist "%ROOT%\data\mysql\cbt_brivaria_v4" exit /b 0
set /a TRIES+=1
if %TRIES% GEQ 120 exit /b 1
ping -n 2 127.0.0.1 >nul
goto tunggu_mysql
