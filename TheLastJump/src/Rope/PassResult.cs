/*
 * Result of a rope pass: none, cleared or hit.
 */
namespace TheLastJump.Rope;
public enum PassResult { None, Cleared, Hit }
