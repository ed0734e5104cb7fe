/*
 * Four ways of forming teams, each stored in one byte.
 */
namespace TheLastJump.GameModes;
internal enum TeamMode : byte { Solo, Auto, Manual, Pick, Off = Solo, Pairs = Pick }
