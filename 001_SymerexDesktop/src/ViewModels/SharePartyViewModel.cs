/*
 * Backs a flyout for sharing a party: it prints a sharing page, saves a QR code control as an
 * image file and opens share links on social networks. Each command calls one public method, and
 * the share commands pass a single SocialNetwork flag to ShareOn. Printing lays out a fresh print
 * view bound to this view model and scales it to the printer's imageable area. Saving clones the
 * given control, renders the clone at a fixed pixel size and encodes it in the format picked in
 * the save dialog. Closing cancels the token returned by ShowToken.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.IO;
using System.Printing;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Symerex.Desktop.Model;
using Symerex.Desktop.Resources.Strings;
using Symerex.Desktop.Views;
using GalaSoft.MvvmLight.CommandWpf;
using Microsoft.Win32;
using Application = System.Windows.Application;

namespace Symerex.Desktop.ViewModels {
    public class SharePartyViewModel : FlyoutViewModel {
        /// <summary>
        /// Edge length in pixels of the square image the QR code is rendered to when saved.
        /// </summary>
        private const int QrCodeDimension = 2048;
        /// <summary>
        /// Cancelled by the close command and never replaced, so the token stays cancelled
        /// afterwards.
        /// </summary>
        private readonly CancellationTokenSource onShowCts;
        private RelayCommand _CloseFlyoutCommand;
        private string _PartyId;
        private RelayCommand _PrintPageCommand;
        private RelayCommand<Control> _SaveQrToFileCommand;
        private RelayCommand _ShareOnFacebookCommand;
        private RelayCommand _ShareOnGooglePlusCommand;
        private RelayCommand _ShareOnTwitterCommand;
        private RelayCommand _ShareOnVKCommand;
        private int _PublicPartyId;

        public SharePartyViewModel(string partyId, int publicPartyId) {
            // partyId goes into every share URL, so it must hold non-whitespace text;
            // publicPartyId is stored unchecked.
            Contract.Requires<ArgumentNullException>(!string.IsNullOrWhiteSpace(partyId));

            PartyId = partyId;
            PublicPartyId = publicPartyId;
            onShowCts = new CancellationTokenSource();

            CloseFlyoutCommand = new RelayCommand(CloseFlyoutInvoked);
            PrintPageCommand = new RelayCommand(PrintSharingPage);
            SaveQrToFileCommand = new RelayCommand<Control>(SaveQrToFileInvoked);
            ShareOnFacebookCommand = new RelayCommand(ShareOnFacebookInvoked);
            ShareOnGooglePlusCommand = new RelayCommand(ShareOnGooglePlusInvoked);
            ShareOnTwitterCommand = new RelayCommand(ShareOnTwitterInvoked);
            ShareOnVKCommand = new RelayCommand(ShareOnVKInvoked);
        }

        [ContractInvariantMethod]
        protected override void ObjectInvariant() {
            base.ObjectInvariant();
            Contract.Invariant(!string.IsNullOrWhiteSpace(_PartyId));
            Contract.Invariant(_PrintPageCommand != null);
            Contract.Invariant(_SaveQrToFileCommand != null);
            Contract.Invariant(_ShareOnFacebookCommand != null);
            Contract.Invariant(_ShareOnGooglePlusCommand != null);
            Contract.Invariant(_ShareOnTwitterCommand != null);
        }

        public RelayCommand CloseFlyoutCommand {
            [Pure]
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _CloseFlyoutCommand;
            }
            private set {
                Contract.Requires(value != null);
                SetProperty(ref _CloseFlyoutCommand, value);
            }
        }

        public string PartyId {
            [Pure]
            get {
                return _PartyId;
            }
            private set {
                SetProperty(ref _PartyId, value);
            }
        }

        public RelayCommand PrintPageCommand {
            [Pure]
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _PrintPageCommand;
            }
            private set {
                Contract.Requires(value != null);
                SetProperty(ref _PrintPageCommand, value);
            }
        }

        public RelayCommand<Control> SaveQrToFileCommand {
            [Pure]
            get {
                Contract.Ensures(Contract.Result<RelayCommand<Control>>() != null);
                return _SaveQrToFileCommand;
            }
            private set {
                Contract.Requires(value != null);
                SetProperty(ref _SaveQrToFileCommand, value);
            }
        }

        public RelayCommand ShareOnFacebookCommand {
            [Pure]
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _ShareOnFacebookCommand;
            }
            private set {
                Contract.Requires(value != null);
                SetProperty(ref _ShareOnFacebookCommand, value);
            }
        }

        public RelayCommand ShareOnGooglePlusCommand {
            [Pure]
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _ShareOnGooglePlusCommand;
            }
            private set {
                Contract.Requires(value != null);
                SetProperty(ref _ShareOnGooglePlusCommand, value);
            }
        }

        public RelayCommand ShareOnTwitterCommand {
            [Pure]
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _ShareOnTwitterCommand;
            }
            private set {
                Contract.Requires(value != null);
                SetProperty(ref _ShareOnTwitterCommand, value);
            }
        }

        public RelayCommand ShareOnVKCommand {
            [Pure]
            get {
                Contract.Ensures(Contract.Result<RelayCommand>() != null);
                return _ShareOnVKCommand;
            }
            private set {
                Contract.Requires(value != null);
                SetProperty(ref _ShareOnVKCommand, value);
            }
        }
        
        public int PublicPartyId {
            [Pure]
            get {
                return _PublicPartyId;
            }
            private set {
                SetProperty(ref _PublicPartyId, value);
            }
        }

        public override CancellationToken ShowToken {
            [Pure]
            get {
                return onShowCts.Token;
            }
        }

        public void PrintSharingPage() {
            var printDialog = new PrintDialog();

            var result = printDialog.ShowDialog();
            // ShowDialog returns null or false when the user backs out, and then nothing is
            // printed.
            if (result ?? false) {
                try {
                    // The print view is created fresh and bound to this view model, so it shows
                    // the same party data as the flyout without being part of any window.
                    var sharePartyView = new SharePartyPrintView {DataContext = this};
                    var capabilities = printDialog.PrintQueue.GetPrintCapabilities(printDialog.PrintTicket);

                    // Uniform scale that fits the view inside the page. For a 768 by 1056
                    // imageable area and a 500 by 500 view, the ratios are 1.536 and 2.112, so
                    // 1.536 is used and the view fills the page width.
                    var scale = Math.Min(
                        capabilities.PageImageableArea.ExtentWidth / sharePartyView.Width,
                        capabilities.PageImageableArea.ExtentHeight / sharePartyView.Height);
                    sharePartyView.LayoutTransform = new ScaleTransform(scale, scale);

                    var pageSize = new Size(capabilities.PageImageableArea.ExtentWidth,
                        capabilities.PageImageableArea.ExtentHeight);
                    // The view is never shown on screen, so measure and arrange must be run by
                    // hand before PrintVisual, or it would have no layout to print; the origin
                    // values place it at the start of the imageable area.
                    sharePartyView.Measure(pageSize);
                    sharePartyView.Arrange(new Rect(new Point(capabilities.PageImageableArea.OriginWidth,
                        capabilities.PageImageableArea.OriginHeight), pageSize));

                    printDialog.PrintVisual(sharePartyView, "Symerex QR-Code");
                }
                catch (Exception ex) {
                    Log.Error("An error occured while saving the QR code to a file.", ex);
                    ShowMessage(SharePartyViewStrings.QrSaveFailMessage, UserMessageLevel.Error);
                }
            }
        }
        

        public void SaveControlToFile(Control control) {
            var saveFileDialog = new SaveFileDialog {
                AddExtension = true,
                Filter = string.Join("|", "PNG Image|*.png", "TIFF Image|*.tif;*.tiff", "BMP Image|*.bmp"),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                OverwritePrompt = true,
                ValidateNames = true
            };

            var result = saveFileDialog.ShowDialog(Application.Current.MainWindow);

            // Null or false from ShowDialog means the dialog was dismissed, and the method returns
            // without writing anything.
            if (result ?? false) {
                try {
                    var file = saveFileDialog.FileName;

                    // An empty or whitespace file name ends the method quietly, with no message.
                    if (string.IsNullOrWhiteSpace(file)) {
                        return;
                    }

                    BitmapEncoder encoder;
                    // FilterIndex is one-based and follows the order of the Filter entries above:
                    // 1 is PNG, 2 is TIFF, 3 is BMP. Any other index throws, and the catch below
                    // logs it and shows the save failure message.
                    switch (saveFileDialog.FilterIndex) {
                        case 1:
                            encoder = new PngBitmapEncoder();
                            break;
                        case 2:
                            encoder = new TiffBitmapEncoder();
                            break;
                        case 3:
                            encoder = new BmpBitmapEncoder();
                            break;
                        default:
                            throw new InvalidOperationException("The specified filter was invalid.");
                    }

                    // The image is always rendered at QrCodeDimension, whatever size the control
                    // has on screen.
                    SaveControlToFile(file, control, encoder, QrCodeDimension);
                }
                catch (Exception ex) {
                    Log.Error("An error occured while saving the QR code to a file.", ex);
                    ShowMessage(SharePartyViewStrings.QrSaveFailMessage, UserMessageLevel.Error);
                }
            }
        }

        /// <summary>
        /// Takes flags, so one call can open several share pages, one Process.Start per set flag,
        /// in the order Facebook, Google+, Twitter, VK. Each URL embeds the party link built from
        /// the format string and PartyId. Only Win32Exception is caught and shown. Any other
        /// exception from Process.Start or the format call propagates to the caller, and any
        /// failure stops the remaining launches.
        /// </summary>
        public void ShareOn(SocialNetwork networks) {
            try {
                if (networks.HasFlag(SocialNetwork.Facebook))
                    Process.Start("http://www.facebook.com/share.php?u=" + string.Format(GeneralStrings.SymerexPartyUrlFormatString, PartyId));

                if (networks.HasFlag(SocialNetwork.GooglePlus))
                    Process.Start("https://plus.google.com/share?url=" + string.Format(GeneralStrings.SymerexPartyUrlFormatString, PartyId));

                if (networks.HasFlag(SocialNetwork.Twitter))
                    Process.Start($"https://twitter.com/intent/tweet?url={string.Format(GeneralStrings.SymerexPartyUrlFormatString, PartyId)}&text={PartyJoinViewStrings.JoinHeader}&via=GetSymerex");

                if (networks.HasFlag(SocialNetwork.VKontakte))
                    Process.Start("http://vkontakte.ru/share.php?url=" + string.Format(GeneralStrings.SymerexPartyUrlFormatString, PartyId));
            }
            catch (Win32Exception ex) {
                ShowMessage(ex);
            }
        }

        private static void SaveControlToFile(string file, Control control, BitmapEncoder encoder, int size) {
            Contract.Requires(!string.IsNullOrWhiteSpace(file));
            Contract.Requires(control != null);
            Contract.Requires(encoder != null);
            Contract.Requires<ArgumentOutOfRangeException>(size >= 0);

            // Round-tripping the control through XAML yields a separate copy, so resizing and
            // laying it out below leaves the on-screen control untouched.
            Control controlCopy = null;
            using (var ms = new MemoryStream()) {
                XamlWriter.Save(control, ms);

                // The stream must be rewound after writing, or XamlReader would start reading at
                // its end.
                ms.Position = 0;
                controlCopy = (Control) XamlReader.Load(ms);
            }

            // The copy is forced to a square of the given size and laid out by hand, since it sits
            // in no visual tree that would lay it out.
            controlCopy.Height = size;
            controlCopy.Width = size;
            controlCopy.Measure(new Size(size, size));
            controlCopy.Arrange(new Rect(new Size(size, size)));

            // At 96 DPI one device-independent unit is one pixel, so the bitmap is exactly size by
            // size pixels: 2048 by 2048 for QrCodeDimension.
            var bitmap = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(controlCopy);

            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create truncates an existing file; the dialog's overwrite prompt has already
            // asked the user.
            using (var fs = File.Create(file)) {
                encoder.Save(fs);
            }
        }

        private void CloseFlyoutInvoked() {
            // Closing is signalled only through the show token; nothing else is reset.
            onShowCts.Cancel();
        }

        private void SaveQrToFileInvoked(Control control) {
            SaveControlToFile(control);
        }

        private void ShareOnFacebookInvoked() {
            ShareOn(SocialNetwork.Facebook);
        }

        private void ShareOnGooglePlusInvoked() {
            ShareOn(SocialNetwork.GooglePlus);
        }

        private void ShareOnTwitterInvoked() {
            ShareOn(SocialNetwork.Twitter);
        }

        private void ShareOnVKInvoked() {
            ShareOn(SocialNetwork.VKontakte);
        }
    }
}
