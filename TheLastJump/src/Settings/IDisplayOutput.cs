/*
 * Display backend that lists resolutions per window mode, applies a choice and reports whether a
 * restore succeeded.
 */
using UnityEngine;
namespace TheLastJump.Settings;
internal interface IDisplayOutput
{
    bool Available { get; }
    bool SameMonitor { get; }
    DisplayChoice Current { get; }
    Vector2Int[] Resolutions(WindowMode mode);
    void Apply(DisplayChoice choice);
    bool Restore();
}
