/*
 * Keeps a visual's FlowDirection in step with the shared LocalizationService. It copies the
 * current value once, then reapplies it whenever the service reports a FlowDirection change, until
 * the element leaves the visual tree.
 */
using Avalonia;
using Avalonia.Media;

namespace Localization;

public static class FlowDirectionBinder
{
    public static void Bind(Avalonia.Visual element)
    {
        var service = LocalizationService.Instance;
        element.FlowDirection = service.FlowDirection;

        void Handler(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LocalizationService.FlowDirection))
            {
                element.FlowDirection = service.FlowDirection;
            }
        }

        void OnDetached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            // Both handlers are removed on the first detach, so updates stop for good; Bind must
            // be called again after the element is re-attached.
            service.PropertyChanged -= Handler;
            element.DetachedFromVisualTree -= OnDetached;
        }

        service.PropertyChanged += Handler;
        element.DetachedFromVisualTree += OnDetached;
    }
}
