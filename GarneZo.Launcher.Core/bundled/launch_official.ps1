# The launcher's game start, run by GameLauncher with Windows PowerShell.
#   -Mode check  confirms what a start needs: the game folder, the game exe, the server's name.
#   -Mode play   starts the game exe under the game root with the settings' resolution and
#                prints the game's process id.
# Exit code 0 means done; anything else is a refusal whose reason is the line on stderr.
param(
    [ValidateSet('check', 'play')] [string] $Mode = 'check',
    [Parameter(Mandatory = $true)] [string] $GameRoot,
    [string] $GameExe = 'MirMobile/Binaries/Win64/Mir4G.exe',
    [int] $ResX = 1280,
    [int] $ResY = 720,
    [string] $ServerHost = '',
    [int] $ClientIndex = 1
)

$ErrorActionPreference = 'Stop'
# Progress records would reach the launcher's stderr as CLIXML and bury the one line it logs.
$ProgressPreference = 'SilentlyContinue'

function Fail([string] $Message) {
    # A plain line on stderr: the launcher logs it as the reason.
    [Console]::Error.WriteLine("client ${ClientIndex}: $Message")
    exit 1
}

$exe = Join-Path $GameRoot ($GameExe -replace '/', '\')
if (-not (Test-Path -LiteralPath $GameRoot -PathType Container)) { Fail "no game folder at $GameRoot" }
if (-not (Test-Path -LiteralPath $exe -PathType Leaf)) { Fail "no game exe at $exe" }

if ($Mode -eq 'check') {
    # The game signs in by this name; one that does not resolve can only fail later, inside the game.
    if ($ServerHost) {
        try { [void][System.Net.Dns]::GetHostAddresses($ServerHost) }
        catch { Fail "the server name $ServerHost does not resolve" }
    }
    exit 0
}

try {
    # Start-Process hands the game none of this script's handles, so the launcher's read of the
    # output ends with the script, not with the game.
    $game = Start-Process -FilePath $exe -ArgumentList "-ResX=$ResX", "-ResY=$ResY" `
        -WorkingDirectory (Split-Path -Parent $exe) -PassThru
}
catch { Fail "could not start ${exe}: $($_.Exception.Message)" }
Write-Output $game.Id
exit 0
