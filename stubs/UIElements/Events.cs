// Stand-in for the engine (Unity UI Toolkit): events and their dispatch along the element tree.
// The host program raises an event with element.SendEvent(SomeEvent.GetPooled(...)); it trickles from the root down to
// the target (TrickleDown callbacks), reaches the target, then bubbles back up, until a callback calls StopPropagation.
using System;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public abstract class EventBase : IDisposable
    {
        public VisualElement target { get; set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public bool isPropagationStopped { get; private set; }
        public void StopPropagation() => isPropagationStopped = true;
        internal abstract void Invoke(Delegate callback);
        public void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
        internal override void Invoke(Delegate callback) => ((EventCallback<T>)callback)((T)this);
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public ChangeEvent() { bubbles = tricklesDown = true; }
        public T previousValue { get; private set; }
        public T newValue { get; private set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) =>
            new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    /// <summary>Cancel navigation (Escape key, gamepad B/East); sent to the focused element.</summary>
    public sealed class NavigationCancelEvent : EventBase<NavigationCancelEvent>
    {
        public NavigationCancelEvent() { bubbles = tricklesDown = true; }
    }

    /// <summary>Directional navigation (arrow keys, stick, d-pad); sent to the focused element.</summary>
    public sealed class NavigationMoveEvent : EventBase<NavigationMoveEvent>
    {
        public enum Direction { None, Left, Up, Right, Down, Next, Previous }
        public NavigationMoveEvent() { bubbles = tricklesDown = true; }
        public Direction direction { get; private set; }
        public static NavigationMoveEvent GetPooled(Direction direction) => new NavigationMoveEvent { direction = direction };
    }

    /// <summary>Sent to an element only (no trickle or bubble) when a layout pass changes its rectangle.</summary>
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect) => new GeometryChangedEvent { oldRect = oldRect, newRect = newRect };
    }
}
