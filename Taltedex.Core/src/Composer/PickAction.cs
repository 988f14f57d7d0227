namespace Taltedex.Core.Composer;

/// <summary>What picking a command row does (<see cref="SlashCatalog.PickActionFor"/>).</summary>
public enum PickAction
{
    Send,
    Insert,
    Models
}
