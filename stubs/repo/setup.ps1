# Stand-in for the embedded tree's setup.ps1, which installs the project and builds the game.
# It only shows what it was given and checks that the game file exists.
Write-Output "Running in $PWD"
Write-Output "Arguments: $args"
$game = $args | Where-Object { $_ -ne '-NoPause' } | Select-Object -First 1
if (-not $game -or -not (Test-Path -LiteralPath $game -PathType Leaf)) {
    Write-Output "No ISO or default.xex found: $game"
    exit 1
}
Write-Output "Would build the game from $game"
exit 0
