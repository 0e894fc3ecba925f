/*
 * Shows OCR text for one image in its own window. The window is created and activated by
 * ShowForImage; recognition runs on Loaded with the first available language and runs again
 * whenever the language selection changes. Failures, empty output and results are written to the
 * status and result text, and the copy buttons are enabled only after non-blank text arrives.
 * Closing drops the image reference so later runs return immediately.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using SydaFen.Services.Snip;

namespace SydaFen.Views.Snip
{
    public partial class OcrResultWindow : Window
    {
        private BitmapSource? _sourceImage;
        /// <summary>
        /// Set while LoadLanguages fills the combo, so the resulting selection change does not
        /// start a run ahead of the one on Loaded.
        /// </summary>
        private bool _initializingLanguages;
        /// <summary>
        /// Set when the clipboard call throws; CopyAndClose reads it to keep the window open.
        /// </summary>
        private bool _lastCopyFailed;

        private OcrResultWindow(BitmapSource sourceImage)
        {
            _sourceImage = sourceImage;
            InitializeComponent();
            LoadLanguages();

            Loaded += async (_, _) =>
            {
                await RunRecognizeAsync(GetSelectedLanguageTag());
            };

            // Once the image is null, RunRecognizeAsync returns without doing anything.
            Closed += (_, _) => _sourceImage = null;
        }

        public static void ShowForImage(BitmapSource image)
        {
            var win = new OcrResultWindow(image);
            win.Show();
            win.Activate();
        }

        private void LoadLanguages()
        {
            _initializingLanguages = true;
            try
            {
                var options = SnipOcrService.GetAvailableLanguages();
                LangCombo.ItemsSource = options;
                // With no languages the combo is disabled, and SelectedValue stays null, so a null
                // tag is passed to RecognizeAsync.
                if (options.Count > 0)
                    LangCombo.SelectedIndex = 0;
                else
                    LangCombo.IsEnabled = false;
            }
            finally
            {
                _initializingLanguages = false;
            }
        }

        private string? GetSelectedLanguageTag()
        {
            return LangCombo.SelectedValue as string;
        }

        private async Task RunRecognizeAsync(string? langTag)
        {
            var image = _sourceImage;
            if (image == null) return;

            StatusText.Text = "识别中…";
            // The copy buttons stay disabled after a failed or empty result.
            CopyBtn.IsEnabled = false;
            CopyCloseBtn.IsEnabled = false;

            var outcome = await SnipOcrService.RecognizeAsync(image, langTag);
            // The window may have closed during the await, so results are not written to it in
            // that case.
            if (!IsVisible && !IsLoaded) return; // window already closed, ignore

            if (!outcome.Success)
            {
                StatusText.Text = "识别失败";
                ResultBox.Text = outcome.ErrorMessage ?? "未知错误";
                return;
            }

            if (string.IsNullOrWhiteSpace(outcome.Text))
            {
                StatusText.Text = "未检测到文字";
                ResultBox.Text = string.Empty;
            }
            else
            {
                // Counts non-whitespace characters, so "ab c\n" gives 3. The copy notification
                // later reports the full Length instead.
                var charCount = outcome.Text.Count(c => !char.IsWhiteSpace(c));
                StatusText.Text = $"已识别 {charCount} 字 ({outcome.LanguageTag})";
                ResultBox.Text = outcome.Text;
                CopyBtn.IsEnabled = true;
                CopyCloseBtn.IsEnabled = true;
            }
        }

        private async void OnLangChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (_initializingLanguages || !IsLoaded) return;
            await RunRecognizeAsync(GetSelectedLanguageTag());
        }

        private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try { DragMove(); } catch { /* ignore */ }
            }
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                CopyAndClose();
                e.Handled = true;
            }
        }

        private void OnCopyClick(object sender, RoutedEventArgs e)
        {
            CopyResultText();
        }

        private void OnCopyAndCloseClick(object sender, RoutedEventArgs e)
        {
            CopyAndClose();
        }

        private void CopyAndClose()
        {
            CopyResultText();
            if (_lastCopyFailed) return;
            Close();
        }

        private void CopyResultText()
        {
            _lastCopyFailed = false;
            // With empty text nothing is copied and the flag stays false, so CopyAndClose still
            // closes the window.
            if (string.IsNullOrEmpty(ResultBox.Text)) return;
            try
            {
                Clipboard.SetText(ResultBox.Text);
                StatusText.Text = "已复制到剪贴板";

                App.CurrentApp?.NotifyIsland(
                    "\uE8C8",
                    "OCR 文字已复制",
                    $"{ResultBox.Text.Length} 字符",
                    2600);
            }
            catch { _lastCopyFailed = true; }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
