using Plugin.Sdk.General.PluginHelper;

[assembly: PluginSetup("SailPlay", "SailPlay")]
