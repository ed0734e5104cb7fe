/*
 * Three contest types, each stored in one byte.
 */
namespace TheLastJump.GameModes;
internal enum ContestKind : byte { Chase, Race, Thief, Survival = Chase, Group = Chase, FreeWiesn = Chase }
