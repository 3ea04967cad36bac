/*
 * Starts the desktop application. Main runs a fixed chain of startup gates, and any of them can
 * end the process with a message box, or with an exit code when the self-test switch is present.
 * The gates run in order: single-instance mutex, display defaults, build identity, payload
 * install, writable layout, optional self-test, license session, storage reload, first-run
 * onboarding and EULA, account sign-in, then theme and profile choice. The onboarding reset writes
 * the settings flags that the later license, theme and profile prompts check, all through
 * AppSettingsStore. SplashForm draws its logo and progress bar into an off-screen bitmap and
 * pushes it to a layered window, or draws straight onto the form when user32 is missing.
 * UpdateCheckThrottle keeps one timestamp file per key so that an automatic update check runs at
 * most once every 24 hours.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using DataQualityForms;
using CalteMex;
using CalteMex.Backup;
using CalteMex.Distribution;
using CalteMex.Help.WinForms;
using CalteMex.Licensing;
using CalteMex.Storage;
using CalteMex.Theming;
using CalteMex.UI;
using FreePreview;

namespace App.Dialogs
{
    internal static class Bootstrap
    {
        /// <summary>
        /// Compared ordinally with the stored accepted version in EnsurePortableLicenseAccepted, so
        /// a stored value that differs in any character, including case, counts as not accepted.
        /// </summary>
        private const string CurrentLicenseVersion = "3.1 2026-09";

        [STAThread]
        private static void Main(string[] args)
        {
            // Both flags come from the same self-test switch. exceptArgs skips the single-instance
            // mutex, so a self-test can run while another instance holds it. silentCli replaces
            // message boxes with exit codes.
            var exceptArgs = PortableSelfTest.HasSelfTestSwitch(args);
            var silentCli = PortableSelfTest.HasSelfTestSwitch(args);
            var writeLock = true;
            // The Local\ prefix scopes the mutex name to the current Windows session. writeLock
            // receives createdNew, which is false when another process in the session already owns
            // the mutex. When no mutex is created, writeLock keeps its initial true and the using
            // declaration accepts the null. The mutex is disposed only when Main returns.
            using var instanceMutex = exceptArgs ? null : new System.Threading.Mutex(true, @"Local\CalteMex.SingleInstance", out writeLock);
            if (!writeLock)
            {
                MessageBox.Show("CalteMex is already running in this Windows session.", "CalteMex",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Must run before the first form is created, because SetCompatibleTextRenderingDefault
            // throws after that. The self-test opens no window, and under Mono these calls need a
            // display, so they are left out for it.
            if (!silentCli)
                ApplicationSetup.ApplyDisplayDefaults();

            // Exit codes 10, 11 and 12 tell a self-test caller which of the three checks below
            // failed: build identity, payload install or writable layout. Nothing is shown in that
            // mode.
            if (!BuildIdentityValidator.TryValidateBuildIdentity(out var licenseEnvironmentError))
            {
                if (silentCli)
                {
                    Environment.ExitCode = 10;
                    return;
                }

                MessageBox.Show(licenseEnvironmentError, "CalteMex build security",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!PayloadInstaller.TryInstall(out var webResourceError))
            {
                if (silentCli)
                {
                    Environment.ExitCode = 11;
                    return;
                }

                MessageBox.Show("CalteMex could not initialize its portable application resources.\r\n\r\n" + webResourceError,
                    "CalteMex portable resources", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            if (!CalteMexPaths.TryEnsureWritableLayout(out var dataPathError))
            {
                if (silentCli)
                {
                    Environment.ExitCode = 12;
                    return;
                }

                // The portable-folder hint is added only when running the portable distribution;
                // the error detail always follows it.
                MessageBox.Show("CalteMex could not initialize its writable data folders.\r\n\r\n" +
                                 (CalteMexDistribution.IsPortable ? "Portable mode requires write access to the folder containing CalteMex. Move the portable application to a writable folder or USB drive.\r\n\r\n" : string.Empty) +
                                 dataPathError,
                    "CalteMex storage layout", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Run the portable self-test when requested.
            if (PortableSelfTest.TryRunSelfTest(args, out var cliExitCode))
            {
                // The self-test runs only after the three checks above have passed, and its exit
                // code ends the process before licensing, storage or any window.
                Environment.ExitCode = cliExitCode;
                return;
            }

            // This currently always returns true, and it must run before
            // CalteMexLicenseSession.Current is read on the next line.
            if (!InitializeLicensingAndSecurity())
                return;

            // CanModify is read once from the session just initialized, and it gates every step
            // below that writes user settings, profiles or collections.
            var canModify = CalteMexLicenseSession.Current.CanModify;
            var portableFreeMode = true;

            bool freshFreeInstallPending;
            try
            {
                CalteMexStoragePaths.Reload();
                if (portableFreeMode)
                    CalteMexStoragePaths.EnsureFreeLocalStorageReady();
            }
            catch (Exception ex)
            {
                MessageBox.Show(portableFreeMode
                        ? "CalteMex FREE could not initialize its local storage.\r\n\r\n" + ex.Message
                        : "CalteMex cannot reach its configured shared storage. No shared data was changed.\r\n\r\n" + ex.Message,
                    portableFreeMode ? "CalteMex Local Storage" : "CalteMex Shared Storage",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return;
            }

            // Computed once and reused later: it forces the profile dialog and decides whether
            // CompleteFreshFreeInstall runs near the end.
            freshFreeInstallPending = portableFreeMode && CalteMexStoragePaths.IsFreshFreeInstallPending;
            if (freshFreeInstallPending)
            {
                // Portable mode may point to a USB folder that already contains a
                // CalteMex data directory from a previous test or installation.
                // Clear only first-run onboarding/acceptance state; user and
                // collection data remain untouched.
                try { PrepareFreshFreeInstallOnboarding(); }
                catch (Exception ex)
                {
                    MessageBox.Show("CalteMex FREE could not prepare its first-run setup.\r\n\r\n" + ex.Message,
                        "CalteMex First Run", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                // Complete the portable EULA on this computer before first-run
                // resources, profile onboarding, or account setup are written.
                if (!EnsurePortableLicenseAccepted())
                    return;
            }

            // Legacy preparation must succeed before shared resources are migrated; a failure in
            // either step ends startup.
            if (canModify && !portableFreeMode)
            {
                try { LegacyStorageMigrationService.PrepareBeforeSharedStorageMigration(false); }
                catch (Exception ex)
                {
                    MessageBox.Show("CalteMex detected legacy storage but could not safely prepare storage migration. No legacy source files were deleted and shared migration was not started.\r\n\r\n" + ex.Message,
                        "CalteMex Storage Migration", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                if (!EnsureSharedResourcesMigrated())
                    return;
            }

            // Help and its badge manager start only after the writable layout is in place, because
            // their state and cache roots come from CalteMexPaths.
            HtmlHelpService.Initialize(null, CalteMexPaths.HelpStateRoot, CalteMexPaths.HelpCacheRoot);
            FormMenuHelpBadgeManager.Start();
            // Begin is paired with EndApplicationSession in the finally block below, which also
            // runs on every early return inside the try.
            if (canModify)
                RecordVersionService.BeginApplicationSession();
            try
            {
                // A false result here (a cancelled login or an unreadable user store) ends
                // startup, but the finally cleanup still runs.
                if (!EnsurePortableFreeAccountAvailable())
                    return;

                if (!EnsureSignedInForPortableBuild())
                    return;

                // Migration is intentionally run only after the operator has been
                // authenticated.
                try
                {
                    if (canModify && !portableFreeMode)
                    {
                        UpgradeFreeCollections();
                        LegacyStorageMigrationService.FinalizeForCurrentUser(false);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("CalteMex could not complete storage migration for the current user. Legacy source files were preserved.\r\n\r\n" + ex.Message,
                        "CalteMex Storage Migration", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Initialize the application theme as early as possible so first-run
                // dialogs and the main shell select compatible themed controls.
                CalteMex.Theming.ApplicationThemeManager.Start();
                try
                {
                    if (canModify)
                    {
                        // In portable mode the current user's root folder is ensured before the
                        // theme and profile prompts run.
                        if (portableFreeMode)
                            CalteMexUserStorage.EnsureUserRoot(CalteMexUserStorage.GetUserRoot(null));

                        // Either dialog closed without a choice returns false and ends startup,
                        // and the fresh-install completion below is then skipped.
                        if (!EnsureFreeThemeSelected())
                            return;

                        if (!EnsureFreeProfileSelected(freshFreeInstallPending))
                            return;
                    }
                }
                catch (SharedStorageUnavailableException ex)
                {
                    // ex.FilePath names the failing location. The inner exception's message is
                    // shown when there is one, otherwise a retry hint.
                    MessageBox.Show(portableFreeMode
                            ? "CalteMex FREE could not open the current user's local profile and preferences.\r\n\r\n" +
                              ex.FilePath + "\r\n\r\n" +
                              (ex.InnerException?.Message ?? "Verify that the folder is accessible, then try again.")
                            : "CalteMex cannot reach the current user's shared profile/preferences. No shared data was changed.\r\n\r\n" + ex.Message,
                        portableFreeMode ? "CalteMex Local Storage" : "CalteMex Shared Storage",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                    return;
                }

                // Reached only when the theme and profile steps above did not return early.
                if (freshFreeInstallPending)
                    CalteMexStoragePaths.CompleteFreshFreeInstall();

                if (canModify &&
                    !portableFreeMode &&
                    FeatureManager.IsAvailable(CalteMexFeature.StorageMigration) &&
                    LegacyStorageMigrationService.ShouldShowAdministratorSummary())
                {
                    using var migrationNotice = new LegacyStorageMigrationForm();
                    CalteMex.Theming.ApplicationThemeManager.Register(migrationNotice);
                    migrationNotice.ShowDialog();
                }

                // LoadExistingFreeProfile swallows its own errors, so this optional step cannot
                // stop startup.
                if (canModify)
                    LoadExistingFreeProfile();

                // Show the splash screen while the main window is constructed.
                using var splash = new SplashForm();
                // Show comes first, then ShowLayered creates the handle if needed and pushes the
                // first frame. DoEvents lets the window appear before the MainForm constructor
                // occupies the UI thread.
                splash.Show();
                splash.ShowLayered();
                Application.DoEvents();

                splash.SetProgress(0, 1);
                // MainForm receives SetProgress as a callback and reports its construction
                // progress through it. The calls before and after pin the bar at 0 percent and at
                // 100 percent (1 of 1).
                var form = new MainForm(splash.SetProgress);
                splash.SetProgress(1, 1);
                // The splash is hidden and closed before Application.Run so that only the main
                // form remains, and DoEvents processes the pending close messages first.
                splash.Hide();
                splash.Close();
                splash.Dispose();
                Application.DoEvents();

                CalteMex.Theming.ApplicationThemeManager.Register(form);
                Application.Run(form);
            }
            finally
            {
                // Runs on every exit from the try, including each early return and an exception
                // from Application.Run.
                CalteMex.Theming.ApplicationThemeManager.Stop();
                FormMenuHelpBadgeManager.Stop();
                RecordVersionService.EndApplicationSession();
            }
        }

        /// <summary>
        /// Turns any exception from the shared migration into a message that names the shared data
        /// root, and returns false so that Main ends startup.
        /// </summary>
        private static bool EnsureSharedResourcesMigrated()
        {
            try
            {
                SharedStorageMigrationService.EnsureSharedResourcesMigrated();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("CalteMex cannot access its configured shared storage.\r\n\r\n" +
                                "Shared root:\r\n" + CalteMexStoragePaths.SharedDataRoot + "\r\n\r\n" +
                                "Verify the server/network connection or repair the Storage Locations configuration from an administrator workstation.\r\n\r\n" + ex.Message,
                    "CalteMex Shared Storage", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Only an exact ordinal match with the stored version skips the dialog. After
        /// PrepareFreshFreeInstallOnboarding the stored value is empty, so the dialog always shows
        /// then. Accepting saves the current version with PersistOnly; cancelling saves nothing and
        /// returns false, which ends startup.
        /// </summary>
        private static bool EnsurePortableLicenseAccepted()
        {
            var settings = AppSettingsStore.Load();
            if (string.Equals(settings.hiddenSettings.AcceptedLicenseVersion, CurrentLicenseVersion, StringComparison.Ordinal))
                return true;

            using var licenseForm = new LicenseAcceptanceForm(MainForm.LicenseText());
            licenseForm.StartPosition = FormStartPosition.CenterScreen;
            if (licenseForm.ShowDialog() != DialogResult.OK)
                return false;

            settings.hiddenSettings.AcceptedLicenseVersion = CurrentLicenseVersion;
            AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
            return true;
        }

        /// <summary>
        /// Skips the dialog when the theme flag is already set. Otherwise it hands the loaded
        /// settings to the selector and returns the flag from that same settings object afterwards.
        /// The result is therefore true only if the dialog set the flag there.
        /// </summary>
        private static bool EnsureFreeThemeSelected()
        {
            var settings = AppSettingsStore.Load();
            if (settings.Appearance.InitialThemeSelectionCompleted)
                return true;

            using var themeForm = new ThemeSelectorForm(settings, true);
            themeForm.StartPosition = FormStartPosition.CenterScreen;
            CalteMex.Theming.ApplicationThemeManager.Register(themeForm);
            themeForm.ShowDialog();

            return settings.Appearance.InitialThemeSelectionCompleted;
        }

        /// <summary>
        /// There are three outcomes. If the flag is already set, it returns true. If no first run
        /// is forced, saved preferences for the default user (null) count as a completed selection
        /// and the flag is saved. Otherwise the profile dialog must report SelectionMade before the
        /// flag is saved. Example: a fresh install on a folder that still has old preferences shows
        /// the dialog anyway, because the required flag is true.
        /// </summary>
        private static bool EnsureFreeProfileSelected(bool firstRunProfileSelectionRequired = false)
        {
            var settings = AppSettingsStore.Load();
            if (settings.Appearance.InitialProfileSelectionCompleted)
                return true;

            // Existing users keep their saved display preferences.
            if (!firstRunProfileSelectionRequired &&
                CalteMex.UI.PreferencesStore.HasSavedPreferences(null))
            {
                settings.Appearance.InitialProfileSelectionCompleted = true;
                AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
                return true;
            }

            using var profileForm = new CalteMex.UI.ProfileSelectorForm(true);
            profileForm.StartPosition = FormStartPosition.CenterScreen;
            CalteMex.Theming.ApplicationThemeManager.Register(profileForm);
            profileForm.ShowDialog();
            if (!profileForm.SelectionMade)
                return false;

            settings.Appearance.InitialProfileSelectionCompleted = true;
            AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
            return true;
        }

        /// <summary>
        /// Sets the process-wide license session to the FREE personal state with no activation
        /// step, and returns true.
        /// </summary>
        private static bool InitializeLicensingAndSecurity()
        {
            CalteMexLicenseSession.Initialize(new LicenseStatus
            {
                State = CalteMexLicenseState.FreePersonal,
                Detail = "FREE edition requires no activation."
            });
            return true;
        }

        /// <summary>
        /// Picks the session user from the user store. No accounts means the session is signed out
        /// and startup continues. Exactly one account is signed in without a prompt. Two or more
        /// require the login dialog, and its OK result decides whether startup continues. Any
        /// exception while loading is shown and ends startup.
        /// </summary>
        private static bool EnsurePortableFreeAccountAvailable()
        {
            try
            {
                var store = new CalteMex.Security.CalteMexUserStore(null);
                var users = store.LoadUsers();
                if (users.Count == 0)
                {
                    CalteMex.Security.CalteMexSession.SignOut();
                    return true;
                }

                if (users.Count == 1)
                {
                    CalteMex.Security.CalteMexSession.SignIn(users[0]);
                    return true;
                }

                using var loginForm = new CalteMex.Security.UserLoginForm(store, users.Count);
                return loginForm.ShowDialog() == DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show("CalteMex cannot safely load the user database and will close.\r\n\r\n" + ex.Message,
                    "CalteMex Security", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Skipped unless a fresh install is pending and onboarding is not yet marked prepared; the
        /// mark is set only after the save succeeds. It clears the accepted license version, the
        /// support page flag and both first-run selection flags, so the license, theme and profile
        /// prompts all appear again. Appearance is created when missing, so the two flag writes
        /// cannot hit null.
        /// </summary>
        private static void PrepareFreshFreeInstallOnboarding()
        {
            if (!(CalteMexStoragePaths.IsFreshFreeInstallPending &&
                  !CalteMexStoragePaths.IsFreshFreeOnboardingPrepared))
                return;

            var settings = AppSettingsStore.Load();
            settings.Appearance ??= new ApplicationAppearanceSettings();
            settings.hiddenSettings.AcceptedLicenseVersion = string.Empty;
            settings.hiddenSettings.FossilForumSupportPageCompleted = false;
            settings.Appearance.InitialThemeSelectionCompleted = false;
            settings.Appearance.InitialProfileSelectionCompleted = false;
            AppSettingsStore.Save(settings, AppSettingsSaveOptions.PersistOnly);
            CalteMexStoragePaths.MarkFreshFreeOnboardingPrepared();
        }

        private static bool EnsureSignedInForPortableBuild()
            => true;

        /// <summary>
        /// Only the listed I/O, access, data, JSON, argument and not-supported errors become a
        /// warning, after which startup continues. Any other exception reaches the migration catch
        /// in Main, which ends startup.
        /// </summary>
        private static void UpgradeFreeCollections()
        {
            try
            {
                FreeCollectionUpgrader.Upgrade();
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is InvalidDataException || ex is System.Text.Json.JsonException || ex is ArgumentException || ex is NotSupportedException)
            {
                MessageBox.Show("CalteMex PRO could not finish bringing over your FREE collection registrations. Your FREE files were not changed. You can use Collection Manager > Register existing to open the collection directly.\r\n\r\n" + ex.Message,
                    "CalteMex collection upgrade", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Loads the collection catalog and, only when it has no collections, asks the
        /// existing-collection migration to fill it from the saved settings and store.
        /// </summary>
        private static void LoadExistingFreeProfile()
        {
            try
            {
                var catalogStore = new CalteMex.Collections.CollectionStore();
                var cat = catalogStore.Load();

                if (cat.Collections.Count > 0)
                    return;

                var settings = AppSettingsStore.Load();
                var migration = new CalteMex.Collections.ExistingCollectionMigrationService();
                migration.MigrateIfNeeded(settings, cat, catalogStore);
            }
            catch
            {
                // Optional auto-load must never block startup.
            }
        }

    }

    /// <summary>
    /// A borderless, topmost splash window that does not take focus. Its whole 760 by 560 image is
    /// supplied through UpdateLayeredWindow instead of normal painting, so the transparent pixels
    /// around the logo show what lies beneath.
    /// </summary>
    internal sealed class SplashForm : Form
    {
        private const int SplashWidth = 760;
        private const int SplashHeight = 560;
        // Reserve room around the logo and for the progress bar below it.
        private const int LogoPadding = 8;
        /// <summary>
        /// The track spans x 105 to 655 (550 pixels wide) and y 526 to 541, just inside the
        /// 560-pixel frame height.
        /// </summary>
        private const int ProgressLeft = 105;
        private const int ProgressRight = 105;
        private const int ProgressTop = 526;
        private const int ProgressHeight = 15;
        private readonly Image _logo;
        private int _percent;
        private bool _layeredShown;

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr CreateCompatibleDC(IntPtr hDC);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteDC(IntPtr hDC);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", SetLastError = true)]
        private static extern IntPtr SelectObject(IntPtr hDC, IntPtr hObject);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", SetLastError = true)]
        private static extern bool DeleteObject(IntPtr hObject);

        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
        private static extern bool UpdateLayeredWindow(
            IntPtr hwnd,
            IntPtr hdcDst,
            ref ScreenPoint pptDst,
            ref ScreenSize psize,
            IntPtr hdcSrc,
            ref ScreenPoint pptSrc,
            int crKey,
            ref BlendFunction pblend,
            int dwFlags);

        /// <summary>
        /// -1 means nothing has been rendered yet, which lets the first SetProgress call render
        /// even at 0 percent.
        /// </summary>
        private int _lastRenderedPercent = -1;

        public SplashForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            TopMost = true;
            ClientSize = new Size(SplashWidth, SplashHeight);

            // The decoded image is copied into a new Bitmap, because an Image from FromStream
            // needs its stream kept open; the copy stays valid after the stream is disposed. A
            // missing resource throws, so the splash cannot be built without its logo.
            using (var stream = typeof(SplashForm).Assembly.GetManifestResourceStream("CalteMex.SplashLogo.png"))
            {
                if (stream == null)
                    throw new InvalidOperationException("The embedded CalteMex splash logo could not be loaded.");

                using var logo = Image.FromStream(stream);
                _logo = new Bitmap(logo);
            }
        }

        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                // Style is replaced rather than combined, leaving only WS_POPUP with no caption or
                // border. WS_EX_LAYERED is required for UpdateLayeredWindow, and WS_EX_TOOLWINDOW
                // keeps the window out of Alt+Tab.
                var parameters = base.CreateParams;
                parameters.Style = unchecked((int)0x80000000); // WS_POPUP
                parameters.ExStyle |= 0x00080000 | 0x08000000 | 0x00000080; // WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
                return parameters;
            }
        }

        /// <summary>
        /// A forced render ignores the unchanged-percent check, so the window gets a frame each
        /// time it is shown.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _layeredShown = true;
            RenderSplash(force: true);
        }

        /// <summary>
        /// Creates the handle if needed, because UpdateLayeredWindow uses Handle. It then marks the
        /// window as shown so that later SetProgress calls render, and forces the first frame.
        /// </summary>
        public void ShowLayered()
        {
            if (!IsHandleCreated)
                CreateControl();
            _layeredShown = true;
            RenderSplash(force: true);
            Update();
        }

        /// <summary>
        /// Converts completed/total into a rounded percent clamped to 0 to 100, and a total of 0 or
        /// less gives 0. Example: 1 of 3 gives round(33.33) = 33, and 5 of 4 clamps to 100. An
        /// unchanged percent is ignored once something has rendered, and nothing renders until the
        /// window is shown.
        /// </summary>
        public void SetProgress(int completed, int total)
        {
            var newPercent = total <= 0 ? 0 : Math.Clamp((int)Math.Round((double)completed * 100 / total), 0, 100);
            if (newPercent == _percent && _lastRenderedPercent >= 0)
                return;

            _percent = newPercent;
            if (_layeredShown)
                RenderSplash();
        }

        /// <summary>
        /// Each frame is rebuilt from scratch in a premultiplied-alpha bitmap cleared to
        /// transparent, the pixel layout UpdateLayeredWindow needs for per-pixel alpha.
        /// </summary>
        private void RenderSplash(bool force = false)
        {
            if (!force && _lastRenderedPercent == _percent)
                return;

            _lastRenderedPercent = _percent;
            using var frame = new Bitmap(SplashWidth, SplashHeight, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            using (var graphics = Graphics.FromImage(frame))
            {
                graphics.Clear(Color.Transparent);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                var logoBounds = GetLogoBounds();
                graphics.DrawImage(_logo, logoBounds);
                DrawProgress(graphics);
            }

            UpdateLayeredBitmap(frame);
        }

        /// <summary>
        /// Fits the logo into the area above the progress bar while keeping its aspect ratio: 744
        /// wide by 502 high (526 minus 8 padding minus a 16-pixel gap). Example: a 1000 by 500 logo
        /// scales by min(0.744, 1.004) = 0.744 to 744 by 372, placed at left 8 and top 8 + (502 -
        /// 372) / 2 = 73. Each side is at least 1 pixel.
        /// </summary>
        private Rectangle GetLogoBounds()
        {
            var availableWidth = SplashWidth - (LogoPadding * 2);
            var availableHeight = ProgressTop - LogoPadding - 16;
            var scale = Math.Min((double)availableWidth / _logo.Width, (double)availableHeight / _logo.Height);
            var width = Math.Max(1, (int)Math.Round(_logo.Width * scale));
            var height = Math.Max(1, (int)Math.Round(_logo.Height * scale));
            var left = (SplashWidth - width) / 2;
            var top = LogoPadding + Math.Max(0, (availableHeight - height) / 2);
            return new Rectangle(left, top, width, height);
        }

        /// <summary>
        /// Draws up to three layers on the track: an orange outer shell, a dark inner groove inset
        /// by 2 pixels, and the golden fill. At 0 percent it stops after the groove.
        /// </summary>
        private void DrawProgress(Graphics graphics)
        {
            var barWidth = SplashWidth - ProgressLeft - ProgressRight;
            var trackBounds = new Rectangle(ProgressLeft, ProgressTop, barWidth, ProgressHeight);
            const int radius = 7;

            using (var shellPath = CreateRoundedPath(trackBounds, radius))
            using (var shellBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                trackBounds,
                Color.FromArgb(255, 255, 221, 109),
                Color.FromArgb(255, 173, 88, 0),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                graphics.FillPath(shellBrush, shellPath);

                // With the fixed track this gives a groove at x 107, y 528, 546 wide and 11 high.
                var innerBounds = Rectangle.Inflate(trackBounds, -2, -2);
                using var innerPath = CreateRoundedPath(innerBounds, Math.Max(2, radius - 2));
                using var innerBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    innerBounds,
                    Color.FromArgb(235, 35, 23, 14),
                    Color.FromArgb(235, 77, 40, 8),
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                graphics.FillPath(innerBrush, innerPath);

                if (_percent <= 0)
                    return;

                // The fill is at least as wide as it is high, so its fully rounded ends fit, and
                // never wider than the groove. Example: 50 percent gives round(546 * 0.5) = 273,
                // while 1 percent gives round(5.46) = 5, which is raised to 11.
                var fillWidth = Math.Max(innerBounds.Height, (int)Math.Round(innerBounds.Width * (_percent / 100.0)));
                fillWidth = Math.Min(fillWidth, innerBounds.Width);
                var fillBounds = new Rectangle(innerBounds.X, innerBounds.Y, fillWidth, innerBounds.Height);
                using var fillPath = CreateRoundedPath(fillBounds, innerBounds.Height / 2);
                using var fillBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                    fillBounds,
                    Color.FromArgb(255, 255, 238, 129),
                    Color.FromArgb(255, 230, 135, 0),
                    System.Drawing.Drawing2D.LinearGradientMode.Vertical);
                graphics.FillPath(fillBrush, fillPath);

                // Add a subtle sheen at the advancing end.
                if (fillBounds.Width > 8)
                {
                    // The sheen fades from transparent to a pale highlight over the last 50 pixels
                    // of the fill, or over the whole fill if it is shorter.
                    var sheenWidth = Math.Min(50, fillBounds.Width);
                    var sheenBounds = new Rectangle(fillBounds.Right - sheenWidth, fillBounds.Top, sheenWidth, fillBounds.Height);
                    using var sheenBrush = new System.Drawing.Drawing2D.LinearGradientBrush(
                        sheenBounds,
                        Color.FromArgb(0, 255, 255, 255),
                        Color.FromArgb(180, 255, 255, 215),
                        System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
                    graphics.FillRectangle(sheenBrush, sheenBounds);
                }
            }
        }

        /// <summary>
        /// Builds a closed rounded rectangle from four corner arcs, drawn clockwise from the
        /// top-left. The diameter is at least 2, so a radius of 0 or 1 still gives small arcs.
        /// Example: the fill uses radius 11 / 2 = 5, giving diameter 10 in an 11-pixel height, so
        /// its ends are nearly semicircles.
        /// </summary>
        private static System.Drawing.Drawing2D.GraphicsPath CreateRoundedPath(Rectangle bounds, int radius)
        {
            var diameter = Math.Max(2, radius * 2);
            var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
            path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
            path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
            path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// Converts the frame to a GDI bitmap and selects it into a memory DC compatible with the
        /// screen. It then hands that to UpdateLayeredWindow, centred in the working area of the
        /// screen under the cursor. AlphaFormat 1 (AC_SRC_ALPHA) with flag 2 (ULW_ALPHA) applies
        /// the frame's per-pixel alpha at full constant opacity. The finally block reselects the
        /// previous bitmap before deleting the new one, then frees the memory DC and releases the
        /// screen DC, skipping each whose handle is zero.
        /// </summary>
        private void UpdateLayeredBitmap(Bitmap bitmap)
        {
            IntPtr screenDC;
            try { screenDC = GetDC(IntPtr.Zero); }
            catch (Exception ex) when (ex is DllNotFoundException || ex is EntryPointNotFoundException)
            {
                // Without user32 (Mono) there are no layered windows: the frame is drawn on the form.
                DrawFrameWithoutLayering(bitmap);
                return;
            }
            var memoryDC = CreateCompatibleDC(screenDC);
            var hBitmap = IntPtr.Zero;
            var oldBitmap = IntPtr.Zero;

            try
            {
                hBitmap = bitmap.GetHbitmap(Color.FromArgb(0));
                oldBitmap = SelectObject(memoryDC, hBitmap);

                var workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
                // Example: on a 1920 by 1040 work area at 0,0 the splash lands at (580, 240).
                var destination = new ScreenPoint(workArea.Left + ((workArea.Width - SplashWidth) / 2), workArea.Top + ((workArea.Height - SplashHeight) / 2));
                var size = new ScreenSize(SplashWidth, SplashHeight);
                var source = new ScreenPoint(0, 0);
                var blend = new BlendFunction
                {
                    BlendOp = 0,
                    BlendFlags = 0,
                    SourceConstantAlpha = 255,
                    AlphaFormat = 1
                };

                UpdateLayeredWindow(Handle, screenDC, ref destination, ref size, memoryDC, ref source, 0, ref blend, 0x00000002);
            }
            finally
            {
                if (oldBitmap != IntPtr.Zero)
                    SelectObject(memoryDC, oldBitmap);
                if (hBitmap != IntPtr.Zero)
                    DeleteObject(hBitmap);
                if (memoryDC != IntPtr.Zero)
                    DeleteDC(memoryDC);
                if (screenDC != IntPtr.Zero)
                    ReleaseDC(IntPtr.Zero, screenDC);
            }
        }

        /// <summary>
        /// Centres the form with the same arithmetic as the layered path and paints the finished
        /// frame onto its client area.
        /// </summary>
        private void DrawFrameWithoutLayering(Bitmap bitmap)
        {
            var workArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            Location = new Point(workArea.Left + ((workArea.Width - SplashWidth) / 2), workArea.Top + ((workArea.Height - SplashHeight) / 2));
            using var graphics = CreateGraphics();
            graphics.DrawImage(bitmap, 0, 0);
        }

        /// <summary>
        /// The logo copy made in the constructor belongs to this form and is released with it.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _logo.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Laid out like the Win32 POINT and SIZE structures, two ints each, for
        /// UpdateLayeredWindow's ref parameters.
        /// </summary>
        private struct ScreenPoint
        {
            public int X;
            public int Y;

            public ScreenPoint(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        private struct ScreenSize
        {
            public int CX;
            public int CY;

            public ScreenSize(int cx, int cy)
            {
                CX = cx;
                CY = cy;
            }
        }

        /// <summary>
        /// Pack = 1 keeps the four bytes contiguous, matching the Win32 BLENDFUNCTION layout passed
        /// by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct BlendFunction
        {
            public byte BlendOp;
            public byte BlendFlags;
            public byte SourceConstantAlpha;
            public byte AlphaFormat;
        }
    }

    /// <summary>
    /// SetHighDpiMode, like SetCompatibleTextRenderingDefault, only takes effect when called before
    /// the first window is created.
    /// </summary>
    internal static class ApplicationSetup
    {
        public static void ApplyDisplayDefaults()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
        }
    }

    /// <summary>
    /// Throttles automatic update checks with one timestamp file per check key in the local
    /// application data folder.
    /// </summary>
    internal static class UpdateCheckThrottle
    {
        /// <summary>
        /// Returns false when the stored stamp parses and is less than 24 hours old. Otherwise it
        /// writes the current time in round-trip format and returns true. Example: with a stamp at
        /// 10:00 and now 20:00 the same day, the age is 10 hours, so it returns false; the next day
        /// at 11:00 the age is 25 hours, so the stamp is rewritten and it returns true. An
        /// unparsable stamp is overwritten, and the listed file errors return true without
        /// recording anything.
        /// </summary>
        internal static bool ShouldRunAutoUpdateCheck(string checkKey, DateTimeOffset now)
        {
            try
            {
                var cadenceDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "CalteMex", "Updates");
                var cadencePath = Path.Combine(cadenceDirectory, "last-auto-check-" + checkKey + ".txt");
                if (File.Exists(cadencePath) &&
                    DateTimeOffset.TryParseExact(File.ReadAllText(cadencePath).Trim(), "O",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var lastCheck) &&
                    // Negative age accepts one check after the clock is corrected.
                    lastCheck <= now && now - lastCheck < TimeSpan.FromHours(24))
                    return false;

                Directory.CreateDirectory(cadenceDirectory);
                File.WriteAllText(cadencePath, now.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException)
            {
                // This optional startup check must never delay application entry.
                return true;
            }
        }
    }
}
