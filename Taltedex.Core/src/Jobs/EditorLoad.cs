/*
 * Editor load states; an unset state reads as Loading.
 */
namespace Taltedex.Core.Jobs;

public enum EditorLoad { Loading, Loaded, Failed }
