/*
 * Shows a modal message window styled by kind. Callers use the static Confirm or Notify methods.
 * Both build the window through Create, which sets the texts, chooses an owner or screen
 * centering, and applies the icon colours. The button handlers set DialogResult, which ShowDialog
 * hands back.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CydeNex.Views
{
    public enum GlassDialogKind { Question, Info, Warning, Error }

    public partial class GlassDialog : Window
    {
        private GlassDialog()
        {
            InitializeComponent();
        }

        // دیالوگ تأیید — دکمه انصراف نمایش داده می‌شود
        public static bool Confirm(Window? owner, string title, string message,
                                   string confirmText = "تأیید", string cancelText = "انصراف",
                                   GlassDialogKind kind = GlassDialogKind.Question)
        {
            var dlg = Create(owner, title, message, kind);
            dlg.ConfirmBtn.Content = confirmText;
            dlg.CancelBtn.Content = cancelText;
            dlg.CancelBtn.Visibility = Visibility.Visible;
            // ShowDialog returns null when the window closes without a button, so comparing with
            // true turns that case into false.
            return dlg.ShowDialog() == true;
        }

        // دیالوگ اطلاع‌رسانی — فقط دکمه تأیید
        public static void Notify(Window? owner, string title, string message,
                                  string confirmText = "باشه", GlassDialogKind kind = GlassDialogKind.Info)
        {
            var dlg = Create(owner, title, message, kind);
            dlg.ConfirmBtn.Content = confirmText;
            // Collapsed rather than hidden, so the cancel button takes no layout space.
            dlg.CancelBtn.Visibility = Visibility.Collapsed;
            dlg.ShowDialog();
        }

        private static GlassDialog Create(Window? owner, string title, string message, GlassDialogKind kind)
        {
            // The nested initializers set Text on the controls that InitializeComponent already
            // created in the constructor.
            var dlg = new GlassDialog
            {
                TitleText = { Text = title },
                MessageText = { Text = message }
            };

            // مالک باز و نمایانِ بودن: دیالوگ روی همان پنجره می‌نشیند.
            // در زمان راه‌اندازی (قبل از Show) مالک هنوز نمایان نیست؛
            // آنجا مرکز صفحه کافی است.
            if (owner is not null && owner.IsLoaded)
                dlg.Owner = owner;
            else
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;

            dlg.ApplyKind(kind);
            return dlg;
        }

        /// <summary>
        /// Question and any unlisted value fall to the default arm.
        /// </summary>
        private void ApplyKind(GlassDialogKind kind)
        {
            (string glyph, Color color) style = kind switch
            {
                GlassDialogKind.Error => ("×", Color.FromRgb(0xF8, 0x71, 0x71)),
                GlassDialogKind.Warning => ("!", Color.FromRgb(0xF5, 0x9E, 0x0B)),
                GlassDialogKind.Info => ("i", Color.FromRgb(0x3B, 0x82, 0xF6)),
                _ => ("؟", Color.FromRgb(0x00, 0xFF, 0x88))
            };

            IconGlyph.Text = style.glyph;
            IconGlyph.Foreground = new SolidColorBrush(style.color);
            // Both brushes reuse the icon colour with lower alpha: 0x1A is 26 of 255, about 10%
            // for the fill, and 0x59 is 89, about 35% for the border.
            IconHost.Background = new SolidColorBrush(Color.FromArgb(0x1A, style.color.R, style.color.G, style.color.B));
            IconHost.BorderBrush = new SolidColorBrush(Color.FromArgb(0x59, style.color.R, style.color.G, style.color.B));
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// DragMove only works while the left button is down, hence the button check.
        /// </summary>
        private void Root_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
