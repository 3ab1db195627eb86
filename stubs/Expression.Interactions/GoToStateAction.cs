// Stand-in for Microsoft.Expression.Interactions (Blend SDK interactions, not served).
// This assembly holds three working classes: DataTrigger, GoToStateAction and LaunchUriOrFileAction.

using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Media;

namespace Microsoft.Expression.Interactivity.Core
{
    /// <summary>
    /// Goes to the visual state <see cref="StateName"/> (with transitions) on the nearest element that
    /// holds visual state groups: the associated element itself or its first ancestor with
    /// <see cref="VisualStateManager.GetVisualStateGroups"/> non-empty, or a <see cref="Control"/>
    /// whose template defines the state.
    /// </summary>
    public class GoToStateAction : TriggerAction<FrameworkElement>
    {
        public static readonly DependencyProperty StateNameProperty = DependencyProperty.Register(
            nameof(StateName), typeof(string), typeof(GoToStateAction), new PropertyMetadata(null));

        /// <summary>Name of the visual state to go to.</summary>
        public string StateName
        {
            get => (string)this.GetValue(StateNameProperty);
            set => this.SetValue(StateNameProperty, value);
        }

        protected override void Invoke(object parameter)
        {
            var stateName = this.StateName;
            if (string.IsNullOrEmpty(stateName))
            {
                return;
            }

            for (var element = this.AssociatedObject; element != null; element = GetParent(element))
            {
                var groups = VisualStateManager.GetVisualStateGroups(element);
                if (groups != null && groups.Count > 0
                    && VisualStateManager.GoToElementState(element, stateName, true))
                {
                    return;
                }

                if (element is Control control && VisualStateManager.GoToState(control, stateName, true))
                {
                    return;
                }
            }
        }

        private static FrameworkElement GetParent(FrameworkElement element)
        {
            return VisualTreeHelper.GetParent(element) as FrameworkElement ?? element.Parent as FrameworkElement;
        }
    }
}
