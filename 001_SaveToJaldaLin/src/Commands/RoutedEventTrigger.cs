/*
 * Lets an interaction trigger fire its actions on a routed event instead of a CLR event.
 */
using System.Windows;
using System.Windows.Interactivity;

namespace SaveToJaldaLin.Commands;

/// <summary>
/// A Trigger that fires when the configured routed event is raised on the associated framework element
/// </summary>
public class RoutedEventTrigger : EventTriggerBase<DependencyObject>
{
    private RoutedEvent? _routedEvent;

    public RoutedEvent? RoutedEvent
    {
        get => _routedEvent;
        set => _routedEvent = value;
    }

    protected override void OnAttached()
    {
        // When the trigger sits on a Behavior, the element is taken from that behavior's
        // associated object; otherwise the trigger's own associated object is used.
        var actualBaseObject = ((IAttachedObject?)(AssociatedObject as Behavior))?.AssociatedObject ?? AssociatedObject;

        if (actualBaseObject is not FrameworkElement associatedControl)
            throw new ArgumentException("Routed Event trigger can only be associated to framework elements");

        // The handler is added only here, so RoutedEvent must be set before attachment; if it is
        // null, the trigger never fires.
        if (RoutedEvent != null)
            associatedControl.AddHandler(RoutedEvent, new RoutedEventHandler(OnRoutedEvent));
    }

    private void OnRoutedEvent(object sender, RoutedEventArgs args)
    {
        OnEvent(args);
    }

    protected override string GetEventName()
    {
        // Assumes RoutedEvent has been set.
        return RoutedEvent!.Name;
    }
}
