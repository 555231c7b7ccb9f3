# Builds each sample under plugins-samples/ and zips its output with manifest.json into
# plugins-samples/<id>.wcmp, which the plugin center's "导入示例" imports.
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.IO.Compression.FileSystem
$root = Join-Path $PSScriptRoot '..' 'plugins-samples' | Resolve-Path
foreach ($sample in Get-ChildItem $root -Directory) {
    $manifestPath = Join-Path $sample.FullName 'manifest.json'
    if (-not (Test-Path $manifestPath)) { continue }
    $id = (Get-Content $manifestPath -Raw | ConvertFrom-Json).id
    $out = Join-Path ([IO.Path]::GetTempPath()) "wcmp-$id-$([guid]::NewGuid().ToString('N'))"
    dotnet publish $sample.FullName -c Release -o $out --nologo
    if ($LASTEXITCODE -ne 0) { throw "构建失败: $($sample.Name)" }
    Copy-Item $manifestPath $out
    $wcmp = Join-Path $root "$id.wcmp"
    Remove-Item $wcmp -ErrorAction SilentlyContinue
    [IO.Compression.ZipFile]::CreateFromDirectory($out, $wcmp)
    Remove-Item $out -Recurse -Force
    Write-Host "已打包 $wcmp"
}
