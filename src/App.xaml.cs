/*
 * Keeps one running copy per named mutex: a later start sends its file arguments over a named pipe
 * to the running copy and quits. The first copy installs error handlers, applies the saved theme,
 * and shows a splash window while it builds the main window. It then serves the pipe on a
 * background thread. Received files go to OpenRequest on the UI thread, and the main window is
 * restored and activated.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using IxviNix.Services;

namespace IxviNix
{
    /// <summary>The application, of which one copy runs; a second start hands its files to it.</summary>
    public partial class App : Application
    {
        /// <summary>
        /// Kept in a field so the owned mutex stays referenced while the app runs.
        /// </summary>
        Mutex? single;
        const string PipeName = "IxviNix.Open.v2";
        /// <summary>
        /// Assigned elsewhere to receive file lists from later starts; while it is null, received
        /// files are dropped.
        /// </summary>
        public static Action<string[]>? OpenRequest;
        public static string[] StartupFiles = Array.Empty<string>();

        protected override void OnStartup(StartupEventArgs e)
        {
            // Arguments starting with "-" count as switches; existing files are made absolute so
            // the running copy, whose current directory may differ, resolves them alike.
            var files = e.Args.Where(a => !a.StartsWith("-") && File.Exists(a)).Select(Path.GetFullPath).ToArray();

            single = new Mutex(true, @"IxviNix.SingleInstance.v2", out bool first);
            if (!first)
            {
                try
                {
                    using var c = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
                    // The first copy opens its pipe only once its main window is built, so this
                    // waits up to 10 s for it; if it still doesn't answer, this copy exits.
                    c.Connect(10000);
                    // The receiver splits on newline; an empty list sends zero bytes, so the
                    // running copy only gets activated.
                    var bytes = Encoding.UTF8.GetBytes(string.Join("\n", files));
                    c.Write(bytes, 0, bytes.Length);
                }
                catch { }
                // Reached whether or not the send worked, so a second copy never stays open.
                Shutdown();
                return;
            }

            // Anything that goes wrong after we're up: I log it, show it, and keep going.
            DispatcherUnhandledException += (_, ex) =>
            {
                Storage.Log("UI error: " + ex.Exception);
                ex.Handled = true;
                try { MessageBox.Show("Something went wrong:\n" + ex.Exception.Message + "\n\nDetails are saved in:\n" + Storage.Dir,
                                      "IxviNix"); } catch { }
            };
            AppDomain.CurrentDomain.UnhandledException += (_, ex) => Storage.Log("Fatal: " + ex.ExceptionObject);

            // The factory supplies default settings when none are stored; the theme is set before
            // any window is created.
            Theme.Apply(Storage.Load<AppSettings>("settings.json", () => new()).Theme);

            StartupFiles = files;
            base.OnStartup(e);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            var splash = MakeSplash();
            splash.Show();
            // An empty action at Render priority returns only after pending rendering has run, so
            // the splash is drawn before the main window's constructor blocks the thread.
            Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Render);

            try
            {
                var win = new MainWindow();
                MainWindow = win;
                // sw therefore covers the splash plus main window construction and loading.
                win.Loaded += (_, _) => { splash.Close(); Storage.Log("Started in " + sw.ElapsedMilliseconds + " ms"); };
                win.Show();
            }
            catch (Exception ex)
            {
                Storage.Log("Startup failed: " + ex);
                MessageBox.Show("IxviNix could not start:\n\n" + ex.Message +
                                (ex.InnerException != null ? "\n" + ex.InnerException.Message : "") +
                                "\n\nDetails: " + Storage.Dir + @"\log.txt", "IxviNix", MessageBoxButton.OK, MessageBoxImage.Error);
                splash.Close();
                // On failure the pipe thread is never started.
                Shutdown();
                return;
            }

            // Background so it doesn't keep the process alive at exit; started after the main
            // window exists, so requests have a window to activate.
            new Thread(PipeLoop) { IsBackground = true }.Start();
        }

        static Window MakeSplash()
        {
            var img = new Image { Width = 84, Height = 84, Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/logo.png")) };
            var txt = new TextBlock { Text = "IxviNix", FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Current.FindResource("FgBrush"),
                                      HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 4) };
            var sub = new TextBlock { Text = "Loading…", Foreground = (Brush)Current.FindResource("MutBrush"), HorizontalAlignment = HorizontalAlignment.Center };
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(img); stack.Children.Add(txt); stack.Children.Add(sub);
            var card = new Border { Background = (Brush)Current.FindResource("Bg2Brush"), BorderBrush = (Brush)Current.FindResource("AcBrush"),
                                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Child = stack };
            // Borderless and transparent so the rounded Border alone forms the visible shape.
            return new Window { Width = 340, Height = 220, WindowStyle = WindowStyle.None, AllowsTransparency = true,
                                Background = Brushes.Transparent, WindowStartupLocation = WindowStartupLocation.CenterScreen,
                                ShowInTaskbar = false, Topmost = true, Content = card };
        }

        void PipeLoop()
        {
            while (true)
            {
                try
                {
                    // One instance at a time; a fresh server is made for each client.
                    using var s = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte);
                    s.WaitForConnection();
                    using var r = new StreamReader(s, Encoding.UTF8);
                    // Returns once the client closes its end after writing.
                    var data = r.ReadToEnd();
                    // Checked again, since a file may vanish between sending and receipt.
                    var files = data.Split('\n', StringSplitOptions.RemoveEmptyEntries).Where(File.Exists).ToArray();
                    // Queued to the UI thread, because this pipe thread must not touch windows.
                    Dispatcher.BeginInvoke(() =>
                    {
                        OpenRequest?.Invoke(files);
                        if (MainWindow is { } w) { if (w.WindowState == WindowState.Minimized) w.WindowState = WindowState.Normal; w.Activate(); }
                    });
                }
                catch { Thread.Sleep(300); }
            }
        }
    }
}
