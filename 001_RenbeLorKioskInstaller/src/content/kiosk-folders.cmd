@echo off
rem Sample cmd step: creates or removes the kiosk data folder. Anything written to standard error
rem fails the step.
set KIOSK_DATA=%ProgramData%\RenbeLorKiosk
if /i "%~1"=="uninstall" (
    if exist "%KIOSK_DATA%" rmdir /s /q "%KIOSK_DATA%"
    echo Removed %KIOSK_DATA%
) else (
    if not exist "%KIOSK_DATA%" mkdir "%KIOSK_DATA%"
    echo Created %KIOSK_DATA%
)
