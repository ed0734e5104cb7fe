/*
 * Window modes a display choice can name, including Current.
 */
namespace TheLastJump.Settings;
internal enum WindowMode { Current, Exclusive, Borderless, Windowed }
