# Start of every test script: plain text output, the module imported from the install folder that
# run/powershell-setup.sh lays out, and Use-ConfigurationStore.
param([string]$Install)
$PSStyle.OutputRendering = 'PlainText'
$module = Join-Path $Install 'Modules/RallaRen.ConnectivityEngine.PowerShell'
Import-Module (Join-Path $module 'RallaRen.ConnectivityEngine.PowerShell.dll')
Add-Type -Path (Join-Path $module 'DorbeRex.Search.DataAccess.dll')

# Puts the given items in an in-memory configuration database (ConfigurationStore.cs) in place of
# the one the module's web.config names; the module's DI helper is set up first, as on first use.
function Use-ConfigurationStore([object[]]$Items) {
	Add-Type -Path (Join-Path $PSScriptRoot 'ConfigurationStore.cs') -ReferencedAssemblies (Join-Path $module 'DorbeRex.Search.DataAccess.dll'),
		(Join-Path $module 'DorbeRex.Toolkit.Common.dll'), System.Linq, System.Collections, System.ComponentModel, System.Reflection.DispatchProxy, System.Runtime, mscorlib, netstandard
	$helper = [RallaRen.ConnectivityEngine.PowerShell.CmdletBase].Assembly.GetType('RallaRen.ConnectivityEngine.PowerShell.DependencyInjectionHelper')
	[Runtime.CompilerServices.RuntimeHelpers]::RunClassConstructor($helper.TypeHandle)
	[DorbeRex.Toolkit.Common.ConnectivityHubServiceProvider]::Instance = [ConfigurationStore]::new()
	$Items | ForEach-Object { [ConfigurationStore]::Items.Add($_) }
}

# Lists the stored items, one line each: type, id, title and the connection it belongs to.
function Show-ConfigurationStore {
	[ConfigurationStore]::Items | ForEach-Object { "item: $($_.GetType().Name) $($_.Id) $($_.Title) $($_.ConnectionId)$($_.DatasetConnectionId)" }
}
