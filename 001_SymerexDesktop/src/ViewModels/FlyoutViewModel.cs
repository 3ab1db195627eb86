/*
 * Base for view models that appear as flyouts. It seals off both ways of opening a further flyout
 * so that each one throws NotSupportedException, which stops flyouts from nesting. Subclasses must
 * supply ShowToken and may override the empty OnShow and OnHide hooks.
 */
using System;
using System.Diagnostics.Contracts;
using System.Threading;

namespace Symerex.Desktop.ViewModels
{
    public abstract class FlyoutViewModel : BaseViewModel
    {
        public abstract CancellationToken ShowToken { get; }

        public sealed override FlyoutViewModel GetSettingsFlyout()
        {
            throw new NotSupportedException(
                "FlyoutViewModels cannot show another settings flyout.");
        }

        public sealed override void ShowFlyout(
            FlyoutViewModel flyout,
            bool throwOnError)
        {
            // The null check runs before the throw, so a null flyout fails as
            // ArgumentNullException rather than NotSupportedException.
            Contract.Requires<ArgumentNullException>(flyout != null);
            throw new NotSupportedException(
                "FlyoutViewModels cannot show another flyout.");
        }

        protected internal virtual void OnShow()
        {
        }

        protected internal virtual void OnHide()
        {
        }
    }
}
