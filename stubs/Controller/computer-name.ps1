Write-Output $env:COMPUTERNAME
