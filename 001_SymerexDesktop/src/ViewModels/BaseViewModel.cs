using GalaSoft.MvvmLight;
using System;
using System.Diagnostics.Contracts;

namespace Symerex.Desktop.ViewModels {
    using Symerex.Desktop.Messaging;

    /// <summary>
    /// Base for all pages: a window caption, whether a settings flyout exists, and navigation and
    /// flyout requests sent through the messenger.
    /// </summary>
    public abstract class BaseViewModel: Symerex.Desktop.Model.BaseModel {
        bool _IsSettingsFlyoutAvailable;
        public bool IsSettingsFlyoutAvailable {
            get { return _IsSettingsFlyoutAvailable; }
            protected set { SetProperty(ref _IsSettingsFlyoutAvailable, value); }
        }

        string _WindowCaption;
        public string WindowCaption {
            get { return _WindowCaption; }
            set { SetProperty(ref _WindowCaption, value); }
        }

        public virtual FlyoutViewModel GetSettingsFlyout() {
            // A subclass that sets IsSettingsFlyoutAvailable must override this method to return a
            // non-null flyout.
            Contract.Ensures(!IsSettingsFlyoutAvailable || Contract.Result<FlyoutViewModel>() != null);
            return null;
        }

        public virtual void NavigateTo(BaseViewModel viewModel) {
            Contract.Requires<ArgumentNullException>(viewModel != null);
            // Navigation is only requested here; whoever handles ChangeViewModelMessage swaps the
            // current view model.
            Messenger.Send<ChangeViewModelMessage>(new ChangeViewModelMessage(viewModel));
        }

        /// <summary>
        /// Shows the specified flyout.
        /// </summary>
        /// <param name="flyout">The flyout to show</param>
        /// <remarks>Since this method is merely a Tell, to show the flyout, this call pretty much always succeeds. No exception is thrown if there is already a flyout being shown.</remarks>
        public void ShowFlyout(FlyoutViewModel flyout) {
            Contract.Requires<ArgumentNullException>(flyout != null);
            // Passes throwOnError false, so a flyout already shown drops this one without an
            // exception, as documented.
            ShowFlyout(flyout, false);
        }

        /// <summary>
        /// Shows the specified flyout.
        /// </summary>
        /// <param name="flyout">The flyout to show</param>
        /// <param name="throwOnError">if set to <c>true</c> then an exception is thrown if there is a flyout being shown already</param>
        /// <remarks>Since this method is merely a Tell, to show the flyout, this call pretty much always succeeds. No exception is thrown if there is already a flyout being shown if <paramref name="throwOnError"/> is set to false.</remarks>
        public virtual void ShowFlyout(FlyoutViewModel flyout, bool throwOnError) {
            Contract.Requires<ArgumentNullException>(flyout != null);
            Messenger.Send<ShowFlyoutMessage>(new ShowFlyoutMessage(flyout, throwOnError));
        }
    }
}
