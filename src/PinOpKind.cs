/*
 * Tells what a pin operation does when server and clients exchange it.
 */
namespace MELVINEX.SharedMap;

internal enum PinOpKind : byte
{
    Upsert,
    Remove,
    /// <summary>a pin's checked state changed</summary>
    Check,
    /// <summary>server rejected a duplicate of a pin already there</summary>
    Duplicate,
}
