namespace Microsoft.CodeAnalysis;

/// <summary>Marks a type the compiler embeds in this assembly for its own use.</summary>
internal sealed class EmbeddedAttribute : System.Attribute
{
}
