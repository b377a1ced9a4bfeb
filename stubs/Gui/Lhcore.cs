/*
 * Stand-in for the UI library's lower-case namespace lhcore. The mod imports it but uses nothing
 * from it; the namespace only has to exist, so it holds one empty internal marker type.
 */
namespace lhcore;

/// <summary>Makes the namespace exist.</summary>
internal static class NamespaceMarker
{
}
