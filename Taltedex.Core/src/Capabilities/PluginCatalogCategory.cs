namespace Taltedex.Core.Capabilities;

/// <summary>What a plugin is for, in the catalogue's order (<see cref="PluginCatalogCategories"/> gives the words).</summary>
public enum PluginCatalogCategory { Memory, Tools, Models, Web, Voice, Platform, Automation, General, Desktop }
