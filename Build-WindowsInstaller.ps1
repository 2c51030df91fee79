#Requires -Version 7
# Publishes the installer as one self-contained executable in out/ and checks its embedded payload
# with --verify-payload. The single file matters: WriteRegistry copies the running executable alone
# into tools\IntegracaoMix-Uninstall.exe, and the uninstall entry runs that copy.
param(
    [Parameter(Mandatory = $true)]
    [string]$Version,
    [string]$PayloadDir = (Join-Path $PSScriptRoot 'stubs/payload'),
    [string]$Runtime = 'win-x64'
)

$ErrorActionPreference = 'Stop'
$payload = (Resolve-Path $PayloadDir).Path
$output = Join-Path $PSScriptRoot 'out'
# out/ starts empty, so that it holds only the installer published now.
Remove-Item $output -Recurse -Force -ErrorAction SilentlyContinue

dotnet publish (Join-Path $PSScriptRoot 'src/Installer.csproj') -c Release -r $Runtime --self-contained `
    -p:PublishSingleFile=true -p:Version=$Version -p:PayloadDir=$payload -o $output
if ($LASTEXITCODE -ne 0)
{
    throw "Falha ao publicar o instalador para $Runtime."
}

$hash = (Get-FileHash -Algorithm SHA256 -LiteralPath (Join-Path $payload 'app/data/app.so')).Hash
$installer = Join-Path $output ($Runtime -like 'win-*' ? 'Installer.exe' : 'Installer')
& $installer --verify-payload $hash
if ($LASTEXITCODE -ne 0)
{
    throw "O payload do instalador publicado nao confere com $payload."
}
