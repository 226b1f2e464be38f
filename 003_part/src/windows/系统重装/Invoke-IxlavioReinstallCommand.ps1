# Fixed system-reinstall command runner (Windows PowerShell 5.1). Runs exactly one command read from
# the JSON file given by -CommandFile; commandType is a 重装命令类型 name. Exit code 0 means success.
param([Parameter(Mandatory = $true)][string]$CommandFile)
$ErrorActionPreference = 'Stop'
Set-StrictMode -Version 2

$c = [System.IO.File]::ReadAllText($CommandFile, [System.Text.Encoding]::UTF8) | ConvertFrom-Json
$task = $c.taskDirectory
# The script's own state stays out of the task folder, whose files the artifact verifier checks:
# it goes to a folder per task beside the command file.
$stateDirectory = Join-Path (Split-Path -Parent $CommandFile) ('state-' + (Split-Path -Leaf $task))
$null = New-Item -ItemType Directory -Force -Path $stateDirectory
$state = { param($name) Join-Path $stateDirectory $name }

function Fail([string]$message) { [Console]::Error.WriteLine($message); exit 2 }
function Get-TargetDisk {
    $disk = Get-Disk -Number $c.targetDiskNumber
    if ($disk.UniqueId -ne $c.targetDiskUniqueId -or ([string]$disk.SerialNumber).Trim() -ne $c.targetDiskSerialNumber -or $disk.Size -ne $c.targetDiskBytes) { Fail 'target disk identity changed' }
    if ($disk.PartitionStyle -ne 'GPT') { Fail 'target disk is not GPT' }
    return $disk
}
function Get-StagingPartition([long]$offset) {
    Get-Partition -DiskNumber $c.targetDiskNumber -ErrorAction SilentlyContinue | Where-Object { $_.Offset -eq $offset } | Select-Object -First 1
}
function Require-Partition([long]$offset) {
    $p = Get-StagingPartition $offset
    if (-not $p) { if ($c.allowMissingTarget) { exit 0 } Fail "no partition at offset $offset" }
    return $p
}
function Get-Root([long]$offset) {
    $p = Require-Partition $offset
    if (-not $p.DriveLetter -or $p.DriveLetter -eq [char]0) { $p | Add-PartitionAccessPath -AssignDriveLetter; $p = Get-StagingPartition $offset }
    return "$($p.DriveLetter):\"
}
function Test-Artifact($root, $a) {
    $file = Join-Path $root $a.path
    if (-not (Test-Path -LiteralPath $file -PathType Leaf)) { return $false }
    if ((Get-Item -LiteralPath $file).Length -ne $a.bytes) { return $false }
    return (Get-FileHash -LiteralPath $file -Algorithm SHA256).Hash -eq $a.sha256.ToUpperInvariant()
}
function Invoke-Bcd([string[]]$arguments, [switch]$AllowFailure) {
    # Under 'Stop', PowerShell 5.1 turns bcdedit's first stderr line into a terminating error; the exit code decides instead.
    $ErrorActionPreference = 'Continue'
    $output = & "$env:SystemRoot\System32\bcdedit.exe" @arguments 2>&1
    if ($LASTEXITCODE -ne 0 -and -not $AllowFailure) { Fail ("bcdedit failed: " + ($output -join ' ')) }
    return ($output -join "`n")
}

$null = Get-TargetDisk
switch ($c.commandType) {
    '复核目标磁盘' { }
    '记录原始布局' {
        Get-Partition -DiskNumber $c.targetDiskNumber | Select-Object PartitionNumber, Offset, Size, GptType, DriveLetter |
            ConvertTo-Json | Set-Content -LiteralPath (& $state 'original-layout.json') -Encoding UTF8
    }
    '收缩系统卷' {
        $p = Get-Partition -DriveLetter $c.systemDrive.Substring(0, 1)
        if (-not (Test-Path -LiteralPath (& $state 'system-volume-size.txt'))) { Set-Content -LiteralPath (& $state 'system-volume-size.txt') -Value $p.Size }
        Resize-Partition -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber -Size ($p.Size - $c.shrinkBytes)
    }
    '创建镜像暂存区' { if (-not (Get-StagingPartition $c.imageStagingOffsetBytes)) { New-Partition -DiskNumber $c.targetDiskNumber -Offset $c.imageStagingOffsetBytes -Size $c.imageStagingBytes | Out-Null } }
    '格式化镜像暂存区' { Require-Partition $c.imageStagingOffsetBytes | Format-Volume -FileSystem NTFS -NewFileSystemLabel 'IXLIMAGE' -Confirm:$false | Out-Null }
    '创建启动暂存区' { if (-not (Get-StagingPartition $c.bootStagingOffsetBytes)) { New-Partition -DiskNumber $c.targetDiskNumber -Offset $c.bootStagingOffsetBytes -Size $c.bootStagingBytes | Out-Null } }
    '格式化启动暂存区' { Require-Partition $c.bootStagingOffsetBytes | Format-Volume -FileSystem NTFS -NewFileSystemLabel 'IXLBOOT' -Confirm:$false | Out-Null }
    '写入暂存文件' {
        $root = Get-Root $c.imageStagingOffsetBytes
        foreach ($a in $c.artifacts) { Copy-Item -LiteralPath (Join-Path $task $a.path) -Destination (Join-Path $root $a.path) -Force }
    }
    '复核暂存文件' {
        $root = Get-Root $c.imageStagingOffsetBytes
        foreach ($a in $c.artifacts) { if (-not (Test-Artifact $root $a)) { Fail "staged file differs: $($a.path)" } }
    }
    '备份启动配置' { $null = Invoke-Bcd @('/export', (& $state 'bcd-backup')) }
    '写入WinPe启动文件' {
        $root = Get-Root $c.bootStagingOffsetBytes
        $null = New-Item -ItemType Directory -Force -Path (Join-Path $root 'sources'), (Join-Path $root 'boot')
        Copy-Item -LiteralPath (Join-Path $task 'ixlavio-winre.wim') -Destination (Join-Path $root 'sources\boot.wim') -Force
        Copy-Item -LiteralPath "$env:SystemRoot\Boot\DVD\EFI\boot.sdi" -Destination (Join-Path $root 'boot\boot.sdi') -Force
    }
    '创建一次性启动' {
        $drive = (Get-Root $c.bootStagingOffsetBytes).Substring(0, 2)
        $text = Invoke-Bcd @('/create', '/d', 'Ixlavio Reinstall', '/device')
        $options = [regex]::Match($text, '\{[0-9a-fA-F-]{36}\}').Value
        $null = Invoke-Bcd @('/set', $options, 'ramdisksdidevice', "partition=$drive")
        $null = Invoke-Bcd @('/set', $options, 'ramdisksdipath', '\boot\boot.sdi')
        $text = Invoke-Bcd @('/create', '/d', 'Ixlavio Reinstall', '/application', 'osloader')
        $entry = [regex]::Match($text, '\{[0-9a-fA-F-]{36}\}').Value
        foreach ($name in 'device', 'osdevice') { $null = Invoke-Bcd @('/set', $entry, $name, "ramdisk=[$drive]\sources\boot.wim,$options") }
        $null = Invoke-Bcd @('/set', $entry, 'path', '\windows\system32\boot\winload.efi')
        $null = Invoke-Bcd @('/set', $entry, 'systemroot', '\windows')
        $null = Invoke-Bcd @('/set', $entry, 'winpe', 'yes')
        $null = Invoke-Bcd @('/bootsequence', $entry)
        Set-Content -LiteralPath (& $state 'boot-entry.txt') -Value "$entry`n$options"
    }
    '验证一次性启动' {
        $entry = (Get-Content -LiteralPath (& $state 'boot-entry.txt'))[0]
        if ((Invoke-Bcd @('/enum', '{bootmgr}')) -notmatch [regex]::Escape($entry)) { Fail 'one-time boot entry not in boot sequence' }
    }
    '撤销一次性启动' {
        $file = & $state 'boot-entry.txt'
        if (-not (Test-Path -LiteralPath $file)) { if ($c.allowMissingTarget) { exit 0 } Fail 'no one-time boot entry recorded' }
        $null = Invoke-Bcd @('/deletevalue', '{bootmgr}', 'bootsequence') -AllowFailure
        foreach ($id in Get-Content -LiteralPath $file) { if ($id) { $null = Invoke-Bcd @('/delete', $id, '/f') -AllowFailure } }
        Remove-Item -LiteralPath $file
    }
    '恢复启动配置' {
        $file = & $state 'bcd-backup'
        if (-not (Test-Path -LiteralPath $file)) { if ($c.allowMissingTarget) { exit 0 } Fail 'no boot configuration backup' }
        $null = Invoke-Bcd @('/import', $file)
    }
    '删除启动暂存区' { Require-Partition $c.bootStagingOffsetBytes | Remove-Partition -Confirm:$false }
    '删除镜像暂存区' { Require-Partition $c.imageStagingOffsetBytes | Remove-Partition -Confirm:$false }
    '恢复系统卷大小' {
        $p = Get-Partition -DriveLetter $c.systemDrive.Substring(0, 1)
        $file = & $state 'system-volume-size.txt'
        $size = if (Test-Path -LiteralPath $file) { [long](Get-Content -LiteralPath $file) } else { (Get-PartitionSupportedSize -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber).SizeMax }
        if ($p.Size -lt $size) { Resize-Partition -DiskNumber $p.DiskNumber -PartitionNumber $p.PartitionNumber -Size $size }
    }
    default { Fail "unknown command type: $($c.commandType)" }
}
exit 0
