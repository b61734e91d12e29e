# Atualiza os apps a partir deste clone: traz os commits novos, recompila e reinstala cada app em
# %LOCALAPPDATA%\Programs\<App>. O Farol roda este script sem argumentos; o Estaleiro passa
# -ReabrirEstaleiro e fecha logo depois, para ser reinstalado e reaberto.
param([switch]$ReabrirEstaleiro)

$ErrorActionPreference = 'Stop'
Set-Location $PSScriptRoot
$programas = Join-Path $env:LOCALAPPDATA 'Programs'
$apps = [ordered]@{
    Farol     = 'Farol\Farol.csproj'
    Cais      = 'Cais\Cais.csproj'
    Doca      = 'Doca\Doca.csproj'
    Estaleiro = 'Estaleiro\Estaleiro.csproj'
}
# What Estaleiro is built from: the same paths Farol (Updates.EstaleiroBehind) and Estaleiro
# (Updater.Check) compare with versao.txt.
$doEstaleiro = 'Estaleiro', 'EstaleiroCore', 'Cais/src/PowerClaude/FarolDock.cs',
               'Doca/src/PowerClaude/FarolLook.cs', 'Directory.Build.props'
$falhas = @()

try {
    if ($ReabrirEstaleiro) {
        Write-Host 'Esperando o Estaleiro fechar...'
        Wait-Process -Name Estaleiro -ErrorAction SilentlyContinue
    }
    elseif (Get-Process -Name Estaleiro -ErrorAction SilentlyContinue) {
        # Never close an open Estaleiro: its sessions would die. It updates itself from its own button.
        Write-Host 'O Estaleiro está aberto: ele fica para depois.'
        $apps.Remove('Estaleiro')
    }

    git pull --ff-only
    if ($LASTEXITCODE -ne 0) { throw 'O git pull --ff-only não deu certo.' }

    # Built apart first, so a failed build leaves that app's installed copy as it was.
    $temp = Join-Path ([IO.Path]::GetTempPath()) 'atualizar'
    $prontos = @()
    foreach ($app in $apps.Keys) {
        Write-Host "Compilando $app..."
        $saida = Join-Path $temp $app
        if (Test-Path $saida) { Remove-Item $saida -Recurse -Force }
        dotnet publish $apps[$app] -c Release -o $saida
        if ($LASTEXITCODE -eq 0) { $prontos += $app } else { $falhas += $app }
    }

    # Each running app is closed just before its files are replaced, and opened again at the end.
    $abertos = @()
    foreach ($app in $prontos) {
        $rodando = Get-Process -Name $app -ErrorAction SilentlyContinue
        if ($rodando) {
            $abertos += $app
            $rodando | Stop-Process -Force
            $rodando | Wait-Process -ErrorAction SilentlyContinue
        }
        $destino = Join-Path $programas $app
        New-Item -ItemType Directory -Force $destino | Out-Null
        Copy-Item (Join-Path $temp "$app\*") $destino -Recurse -Force
        Write-Host "$app instalado em $destino"
    }

    if ($prontos -contains 'Estaleiro') {
        git log -1 --format=%H -- $doEstaleiro | Set-Content (Join-Path $programas 'Estaleiro\versao.txt')
    }

    if (Test-Path 'Claudash') {
        Push-Location 'Claudash'
        docker compose up -d --build
        if ($LASTEXITCODE -ne 0) { $falhas += 'Claudash e Balsa' }
        Pop-Location
    }

    foreach ($app in $abertos) { Start-Process (Join-Path $programas "$app\$app.exe") }
    if ($ReabrirEstaleiro) { Start-Process (Join-Path $programas 'Estaleiro\Estaleiro.exe') }
    if ($falhas) { throw "Não deu para atualizar: $($falhas -join ', ')." }
    Write-Host 'Tudo atualizado.'
}
catch {
    Write-Host $_ -ForegroundColor Red
    Read-Host 'Enter para fechar'
    exit 1
}
