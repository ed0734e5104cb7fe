/*
 * Window modes a display choice can name, including Keep.
 */
namespace TheLastJump.Settings;
internal enum WindowMode { Keep, Exclusive, Borderless, Windowed }
