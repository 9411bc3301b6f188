/*
 * Runs a four-page installer window: welcome, folder choice, install progress, finish.
 * UpdateProgress is the single place that changes page, and it also drives the step title,
 * percentage text and animated progress bar. Start_Install feeds the chosen folder to the
 * InstallEngine calls one by one, showing each as a LogRow that moves from waiting to running to
 * done or failed. The _currentStep and _installed fields together keep the window from closing
 * mid-install and show the finish actions only after every step succeeds.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace WelneNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Indexed by step - 1, so UpdateProgress accepts only steps 1 to 4.
        /// </summary>
        static readonly string[] StepTitles =
        {
            "مرحله ۱ از ۴: خوش‌آمدگویی",
            "مرحله ۲ از ۴: انتخاب محل نصب",
            "مرحله ۳ از ۴: کپی فایل‌ها و نصب",
            "مرحله ۴ از ۴: پایان نصب"
        };

        /// <summary>
        /// Set only by UpdateProgress; BtnClose_Click reads it to block closing on page 3.
        /// </summary>
        int _currentStep = 1;
        /// <summary>
        /// Becomes true only when all install steps finish without an exception.
        /// </summary>
        bool _installed;

        public MainWindow()
        {
            InitializeComponent();
            InstallPath.Text = InstallEngine.DefaultInstallDir;
            UpdateDriveInfo();
            UpdateProgress(1);
        }

        void Header_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Lets the window be dragged by its header with the left button.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
        }

        void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing is refused while page 3 shows an unfinished install; after a failure the
            // page is already back to 2, so closing is allowed.
            if (_currentStep == 3 && !_installed)
            {
                MessageBox.Show(this, "نصب هنوز کامل نشده است. لطفاً تا پایان صبر کنید.", "qualetor",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            Close();
        }

        void UpdateProgress(int step)
        {
            _currentStep = step;
            // For example step 3 gives 75 percent and a target bar width of 0.75 * 604 = 453
            // pixels.
            double percent = (step / 4.0) * 100.0;
            StepIndicator.Text = StepTitles[step - 1];
            ProgressPercent.Text = ToPersianDigits(((int)percent).ToString()) + "٪";
            double maxWidth = 604;
            var anim = new System.Windows.Media.Animation.DoubleAnimation(percent / 100.0 * maxWidth, TimeSpan.FromMilliseconds(450))
            { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } };
            // Starting a new animation replaces the previous one, so fast page changes settle on
            // the latest width.
            ProgressBar.BeginAnimation(FrameworkElement.WidthProperty, anim);

            // Exactly one of the four page panels is visible after each call.
            Step1.Visibility = step == 1 ? Visibility.Visible : Visibility.Collapsed;
            Step2.Visibility = step == 2 ? Visibility.Visible : Visibility.Collapsed;
            Step3.Visibility = step == 3 ? Visibility.Visible : Visibility.Collapsed;
            Step4.Visibility = step == 4 ? Visibility.Visible : Visibility.Collapsed;
        }

        void Next_Welcome(object sender, RoutedEventArgs e) => UpdateProgress(2);
        void Back_ToWelcome(object sender, RoutedEventArgs e) => UpdateProgress(1);
        void Next_ToFinish(object sender, RoutedEventArgs e) => UpdateProgress(4);

        void Browse_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "پوشه نصب qualetor را انتخاب کنید",
                UseDescriptionForTitle = true,
                SelectedPath = InstallPath.Text
            };
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The product folder name is appended to the chosen folder, so choosing D:\Apps
                // installs into D:\Apps\CydeNex.
                InstallPath.Text = System.IO.Path.Combine(dialog.SelectedPath, "CydeNex");
                UpdateDriveInfo();
            }
        }

        void UpdateDriveInfo()
        {
            try
            {
                // If the root cannot be determined, the catch below shows dashes.
                var root = System.IO.Path.GetPathRoot(InstallPath.Text) ?? "C:\\";
                var drive = new System.IO.DriveInfo(root);
                DriveName.Text = drive.VolumeLabel + " (" + root.TrimEnd('\\') + ")";
                // Bytes are converted to gigabytes and rounded by the "0" format; 64,424,509,440
                // bytes shows as 60 in Persian digits.
                var freeGb = drive.AvailableFreeSpace / 1024.0 / 1024 / 1024;
                DriveFree.Text = ToPersianDigits(freeGb.ToString("0")) + " گیگابایت آزاد";
            }
            catch { DriveName.Text = "—"; DriveFree.Text = "—"; }
        }

        async void Start_Install(object sender, RoutedEventArgs e)
        {
            UpdateProgress(3);
            LogList.Children.Clear();
            InstallActions.Visibility = Visibility.Collapsed;
            // The folder is read once here, so every step uses the same path even if the text box
            // changes later.
            var installDir = InstallPath.Text;

            // Only extraction runs on a worker thread; the other three run on the UI thread and
            // return an already completed task, so their exceptions still surface inside the try
            // below.
            var steps = new (string label, Func<Task> action)[]
            {
                ("استخراج و کپی فایل‌های برنامه",                () => Task.Run(() => InstallEngine.ExtractPayload(installDir))),
                ("ثبت اطلاعات در سیستم (Add/Remove Programs)",   () => { InstallEngine.WriteRegistry(installDir); return Task.CompletedTask; }),
                ("ایجاد میان‌بر در منوی شروع",                   () => { InstallEngine.CreateStartMenuShortcut(installDir); return Task.CompletedTask; }),
                ("ایجاد میان‌بر روی دسکتاپ",                     () => { InstallEngine.CreateDesktopShortcut(installDir); return Task.CompletedTask; })
            };

            var rows = new List<LogRow>();
            // All rows are added in the waiting state before any work starts, so the user sees the
            // whole list.
            foreach (var (label, _) in steps) { var row = new LogRow(label); LogList.Children.Add(row.Element); rows.Add(row); }

            bool failed = false;
            for (int i = 0; i < steps.Length; i++)
            {
                rows[i].SetRunning();
                // Each row stays in its running state at least 350 ms before its action runs.
                await Task.Delay(350);
                try
                {
                    await steps[i].action();
                    rows[i].SetDone();
                }
                catch (Exception ex)
                {
                    // Steps that already succeeded are not undone; files, registry values and
                    // shortcuts from earlier steps stay in place.
                    rows[i].SetFailed();
                    failed = true;
                    MessageBox.Show(this, "خطا در نصب:\n" + ex.Message, "qualetor", MessageBoxButton.OK, MessageBoxImage.Error);
                    UpdateProgress(2); // بازگشت به انتخاب محل نصب تا کاربر دوباره تلاش کند یا ببندد
                    break;
                }
                await Task.Delay(200);
            }

            if (!failed)
            {
                _installed = true;
                // The finish controls appear only after success; a failure has already moved the
                // window back to page 2.
                InstallActions.Visibility = Visibility.Visible;
            }
        }

        void Finish_Click(object sender, RoutedEventArgs e)
        {
            // The program starts only if the box is checked and the executable exists; any start
            // error is ignored and the window still closes.
            if (RunAfter.IsChecked == true)
            {
                try
                {
                    var app = System.IO.Path.Combine(InstallPath.Text, InstallEngine.ExeName);
                    if (System.IO.File.Exists(app))
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(app) { UseShellExecute = true, WorkingDirectory = InstallPath.Text });
                }
                catch { }
            }
            Close();
        }

        /// <summary>
        /// Maps ASCII digits 0 to 9 onto Persian digits and leaves every other character as is;
        /// "75" becomes "۷۵".
        /// </summary>
        static string ToPersianDigits(string s)
        {
            var map = new char[] { '۰', '۱', '۲', '۳', '۴', '۵', '۶', '۷', '۸', '۹' };
            var sb = new System.Text.StringBuilder(s.Length);
            foreach (var ch in s) sb.Append(ch >= '0' && ch <= '9' ? map[ch - '0'] : ch);
            return sb.ToString();
        }

        /// <summary>
        /// One install step shown as a three-column row: status dot, step label, status text.
        /// </summary>
        sealed class LogRow
        {
            public System.Windows.Controls.Grid Element { get; }
            readonly System.Windows.Controls.Border _dot;
            readonly System.Windows.Controls.TextBlock _status;

            public LogRow(string label)
            {
                Element = new System.Windows.Controls.Grid { Margin = new Thickness(0, 0, 0, 12) };
                Element.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });
                Element.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                Element.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = GridLength.Auto });

                _dot = new System.Windows.Controls.Border
                {
                    Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                    Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                System.Windows.Controls.Grid.SetColumn(_dot, 0);

                var text = new System.Windows.Controls.TextBlock
                {
                    Text = label, FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(203, 213, 225)),
                    Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                };
                System.Windows.Controls.Grid.SetColumn(text, 1);

                _status = new System.Windows.Controls.TextBlock
                {
                    Text = "در انتظار...", FontSize = 12, Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139)),
                    VerticalAlignment = VerticalAlignment.Center
                };
                System.Windows.Controls.Grid.SetColumn(_status, 2);

                Element.Children.Add(_dot);
                Element.Children.Add(text);
                Element.Children.Add(_status);
            }

            /// <summary>
            /// SetRunning, SetDone and SetFailed each give the dot and the status text one shared
            /// color for that state, plus a fixed status word.
            /// </summary>
            public void SetRunning()
            {
                _dot.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
                _status.Text = "در حال اجرا..."; _status.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 158, 11));
            }
            public void SetDone()
            {
                _dot.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
                _status.Text = "تکمیل شد"; _status.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 185, 129));
            }
            public void SetFailed()
            {
                _dot.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
                _status.Text = "ناموفق"; _status.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 68, 68));
            }
        }
    }
}
