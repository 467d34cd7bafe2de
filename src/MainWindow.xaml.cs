/*
 * Runs the launcher window. On load it asks for an install folder if none is saved, then either
 * waits for the user to confirm a fresh install or counts down five seconds before syncing.
 * RunUpdateAsync is the central path: it fetches the manifest, may stage a launcher self-update
 * and exit, checks disk space, then runs Updater.SyncAsync on a worker thread while progress
 * reports return to OnProgress on the UI thread. The _busy flag, the countdown token linked to the
 * window-wide token, and _awaitInstall decide which buttons work. Play fetches an optional entry
 * ticket, starts the game and closes the launcher.
 */
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Innovation.Launcher.Core;
using Microsoft.Win32;

namespace Innovation.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Settings and the updater are field initialisers, so both exist before the constructor runs.
    /// The updater gets a primary and a fallback base URL.
    /// </summary>
    private readonly Settings _settings = Settings.Load();
    private readonly Updater _updater = new(Settings.ResolveBaseUrl(), Settings.ResolveFallbackUrl());
    /// <summary>
    /// Window-wide cancellation. Closing cancels it, and the countdown token is linked to it, so
    /// closing stops the countdown and any running manifest fetch or sync.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private Manifest? _manifest;
    /// <summary>
    /// True for the duration of a sync. It blocks a second sync and any folder change while one
    /// runs.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Non-null only while the five-second countdown waits. OnChangeFolder uses it both to cancel
    /// the countdown and to learn that one was in progress.
    /// </summary>
    private CancellationTokenSource? _countdownCts;
    /// <summary>
    /// True while the Play button acts as Install. It is cleared once the user confirms the folder.
    /// </summary>
    private bool _awaitInstall;
    /// <summary>
    /// Tick and files-done count at the last rate sample, used by OnProgress. A zero tick marks the
    /// start of a new run.
    /// </summary>
    private long _fileTick;
    private int _fileCount;
    private double _filesPerSec; // скользящее среднее
    /// <summary>
    /// Highest bar percent shown so far in the current run.
    /// </summary>
    private double _lastPct;

    /// <summary>
    /// Three-part assembly version, for example 1.2.3. It is compared with the manifest's launcher
    /// version to decide on a self-update.
    /// </summary>
    private static string AppVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    public MainWindow()
    {
        InitializeComponent();
        VersionText.Text = "Лаунчер " + AppVersion;
        // Startup work runs after the window is loaded. The async lambda lets it await the
        // countdown and the sync without blocking the UI thread.
        Loaded += async (_, _) => await StartAsync();
        Closing += (_, _) => _cts.Cancel();
    }

    private async Task StartAsync()
    {
        // Первый запуск: спрашиваем папку установки
        if (string.IsNullOrWhiteSpace(_settings.InstallDir) && !ChooseInstallDir(first: true))
        {
            // The user declined to pick a folder on first run, so there is nowhere to install and
            // the window closes.
            Close();
            return;
        }
        UpdateFolderText();

        // Игра ещё не установлена (и папка пуста) — спрашиваем, куда ставить
        if (!IsInstalled() && IsFolderEmpty())
        {
            // With no install and an empty folder, the launcher waits for an explicit Install
            // click instead of downloading at once. A non-empty folder without state goes to the
            // countdown and sync instead.
            ShowReadyToInstall();
            return;
        }

        await CountdownThenUpdateAsync();
    }

    /// <summary>Игра не установлена: предлагаем выбрать папку и установить.</summary>
    private void ShowReadyToInstall()
    {
        // Verify is disabled because there are no files yet. Folder stays enabled so the target
        // can still be changed before installing.
        _awaitInstall = true;
        SetStatus("Готово к установке", "Проверьте папку установки (кнопка слева внизу) и нажмите «Установить»");
        SetProgress(0);
        PlayButton.Content = "УСТАНОВИТЬ";
        PlayButton.IsEnabled = true;
        VerifyButton.IsEnabled = false;
        FolderButton.IsEnabled = true;
    }

    /// <summary>
    /// Обратный отсчёт перед проверкой обновлений. Его прерывают
    /// смена папки и закрытие лаунчера.
    /// </summary>
    private async Task CountdownThenUpdateAsync()
    {
        // Linked to _cts, so either a folder change (cancelling _countdownCts) or closing the
        // window (cancelling _cts) ends the wait.
        _countdownCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var token = _countdownCts.Token;
        try
        {
            for (int s = 5; s > 0; s--)
            {
                SetStatus("Проверка обновлений",
                    $"Начнётся через {s} с. Чтобы выбрать другую папку, нажмите «Папка установки»");
                await Task.Delay(1000, token);
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled countdown does not sync. Whoever cancelled it decides what happens next.
            return;
        }
        finally
        {
            _countdownCts = null;
        }

        await RunUpdateAsync(fullVerify: false);
    }

    private string InstallDir => _settings.InstallDir;

    /// <summary>Папка пуста или её ещё нет — значит, игру ставим впервые.</summary>
    private bool IsFolderEmpty()
    {
        try
        {
            // A missing folder counts as empty. Any error while enumerating, such as denied
            // access, also reports empty through the catch.
            return !Directory.Exists(InstallDir) || !Directory.EnumerateFileSystemEntries(InstallDir).Any();
        }
        catch { return true; }
    }

    /// <summary>
    /// Installed means both the sync state file under .innovation and the launch exe exist. Either
    /// one alone is not enough.
    /// </summary>
    private bool IsInstalled() =>
        File.Exists(Path.Combine(InstallDir, ".innovation", "state.json")) &&
        File.Exists(Updater.SafePath(InstallDir, _settings.LaunchExe));

    /// <summary>Игра сейчас запущена из папки установки (exe занят).</summary>
    private bool IsGameRunning()
    {
        try
        {
            // Opening the exe for writing fails with a sharing IOException while Windows holds it
            // for a running process. File-not-found and directory-not-found are excluded, so a
            // missing exe does not count as running.
            using (new FileStream(Updater.SafePath(InstallDir, _settings.LaunchExe),
                FileMode.Open, FileAccess.Write, FileShare.Read | FileShare.Write | FileShare.Delete))
            { }
        }
        catch (IOException ex) when (ex is not FileNotFoundException and not DirectoryNotFoundException)
        {
            return true;
        }
        catch { }

        // exe не занят: проверяем запущенные процессы игры
        string root = Path.GetFullPath(InstallDir).TrimEnd('\\') + "\\";
        // Every process is disposed, so a match does not end the loop early.
        bool running = false;
        // The exe was not locked, so processes named Game are checked. A process counts as running
        // if its main module lies under the install folder, if its path is null, or if reading its
        // path throws.
        foreach (var proc in System.Diagnostics.Process.GetProcessesByName("Game"))
        {
            try
            {
                string? exe = proc.MainModule?.FileName;
                // Root ends with a backslash, so C:\Games\InnovationOld\Game.exe does not match
                // the root C:\Games\Innovation\.
                if (exe == null || exe.StartsWith(root, StringComparison.OrdinalIgnoreCase)) running = true;
            }
            catch { running = true; }
            finally { proc.Dispose(); }
        }
        return running;
    }

    private async Task RunUpdateAsync(bool fullVerify)
    {
        // OnVerify, the install click and OnChangeFolder can all call this. A call made while a
        // sync runs returns silently.
        if (_busy) return;

        // Если игра запущена из этой папки, её файлы заняты. Обновлять
        // частично нельзя: запуск смешал бы старые и новые файлы.
        if (IsInstalled() && IsGameRunning())
        {
            // Only an installed game is checked. Before the first install there is no exe that
            // could be held.
            SetStatus("Игра уже запущена", "Обновление пропущено: файлы заняты. Можно открыть ещё одно окно игры; обновление проверится при следующем запуске лаунчера.");
            SetReady();
            return;
        }
        // _busy is set after the running-game check, so that early return has no state to reset.
        _busy = true;
        SetBusy(true);

        try
        {
            SetStatus("Проверка обновлений…", "Связываюсь с сервером");
            SetProgress(0);

            try
            {
                _manifest = await _updater.FetchManifestAsync(_cts.Token);
            }
            catch (OperationCanceledException) when (_cts.IsCancellationRequested)
            {
                // Only cancellation caused by closing the window is swallowed here. Any other
                // OperationCanceledException falls through to the general handler below and is
                // treated as a failure to reach the server.
                return;
            }
            catch (Exception ex)
            {
                Log.Write($"Манифест недоступен: {ex}");
                // Without a manifest an installed game can still be played, so Play is re-enabled.
                // With nothing installed, it is an error. The outer finally still clears _busy on
                // these returns.
                if (IsInstalled())
                {
                    SetStatus("Нет связи с сервером обновлений", "Можно запустить установленную версию");
                    SetReady();
                    return;
                }
                ShowError("Не удалось получить список файлов", ex.Message);
                return;
            }
            // The launch command comes from the manifest, so later IsInstalled checks and Play use
            // the server's exe path. It is saved to disk only after a successful sync.
            _settings.LaunchExe = _manifest.Launch.Exe;
            _settings.LaunchArgs = _manifest.Launch.Args;

            // Новая версия лаунчера важнее игры: сначала обновляем лаунчер.
            if (await TrySelfUpdateAsync(_manifest)) return;

            // HasEnoughSpace shows its own error before it returns false.
            if (!HasEnoughSpace(_manifest)) return;

            _fileTick = 0; // новый прогон: OnProgress сбросит базу скорости и полосу
            // Progress<T> created on the UI thread posts each report back to that thread. This
            // lets OnProgress touch controls even though SyncAsync runs on the thread pool.
            var progress = new Progress<UpdateProgress>(OnProgress);
            // Task.Run keeps hashing and file I/O off the UI thread. The returned count appears in
            // the status text as the number of updated files.
            int changed = await Task.Run(
                () => _updater.SyncAsync(_manifest, InstallDir, fullVerify, progress, _cts.Token),
                _cts.Token);

            // The version is recorded only after a sync completes without throwing. A failed or
            // cancelled run keeps the previous value.
            _settings.InstalledVersion = _manifest.Version;
            _settings.Save();

            SetProgress(100);
            // The busy-file notice takes priority. For example, 3 busy files and 10 changed files
            // show only the busy notice.
            SetStatus("Всё готово: версия " + _manifest.Version,
                _updater.BusyFiles > 0
                    ? $"Занято другой программой файлов: {_updater.BusyFiles:N0} — обновятся при следующем запуске лаунчера. Играть можно."
                    : changed > 0 ? $"Обновлено файлов: {changed:N0}" : "Файлы актуальны");
            SetReady();
        }
        catch (OperationCanceledException)
        {
            // отменено
        }
        catch (Exception ex)
        {
            Log.Write($"Ошибка обновления: {ex}");
            // If the game is found running after the failure, the result is shown as a skipped
            // update and Play stays available.
            if (IsInstalled() && IsGameRunning())
            {
                SetStatus("Игра уже запущена", "Обновление пропущено: файлы заняты. Можно открыть ещё одно окно игры.");
                SetReady();
                return;
            }
            ShowError("Не удалось обновить файлы", ex.Message);
        }
        finally
        {
            // Runs on every exit path, including the early returns after a manifest failure and
            // after a self-update closes the window.
            _busy = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Если в манифесте версия лаунчера новее текущей — скачиваем её
    /// и перезапускаемся. Игра не запускается: следующий запуск
    /// подтянет её уже новой версией лаунчера.
    /// </summary>
    private async Task<bool> TrySelfUpdateAsync(Manifest manifest)
    {
        var lv = manifest.Launcher;
        // Path of the running executable. When it is null, or when the host is dotnet, there is no
        // standalone exe to replace.
        string? self = Environment.ProcessPath;
        // Обновляем только собранный exe, а не `dotnet`
        if (lv == null || self == null ||
            Path.GetFileNameWithoutExtension(self).Equals("dotnet", StringComparison.OrdinalIgnoreCase) ||
            !Updater.IsNewer(lv.Version, AppVersion)) return false;
        try
        {
            SetStatus("Обновление лаунчера…", $"{AppVersion} → {lv.Version}");
            // Downloads the new launcher to a temporary file. A null result means nothing was
            // staged, and the game sync continues with the current launcher.
            string? tmp = await _updater.StageLauncherUpdateAsync(lv, _cts.Token);
            if (tmp == null) return false;

            // После выхода процесса файл разблокируется: move в цикле, потом запуск.
            string bat = Path.Combine(Path.GetTempPath(), "innovation_update.cmd");
            // The running exe stays locked until this process exits, so the script retries the
            // move about once a second (ping -n 2 to localhost waits roughly one second), up to
            // 120 attempts. After a successful move it starts the new launcher and deletes itself
            // through %~f0. The chcp 65001 line switches the console to UTF-8, matching the
            // encoding File.WriteAllText uses, so non-ASCII paths are read correctly.
            File.WriteAllText(bat,
                "@echo off\nchcp 65001 >nul\n" +
                "set n=0\n:wait\nset /a n+=1\nif %n% gtr 120 exit /b 1\nping -n 2 127.0.0.1 >nul\n" +
                $"move /y \"{tmp}\" \"{self}\" >nul 2>&1\nif errorlevel 1 goto wait\n" +
                $"start \"\" \"{self}\"\ndel \"%~f0\"");
            // CreateNoWindow combined with UseShellExecute false runs the script without a visible
            // console.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cmd.exe", $"/c \"{bat}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
            // Closing cancels _cts. Returning true makes RunUpdateAsync stop without syncing the
            // game.
            Close();
            return true;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // A failure here is logged and the game sync proceeds with the current launcher.
            // Cancellation is rethrown instead, so RunUpdateAsync's cancel handler ends the run.
            Log.Write("Самообновление не удалось: " + ex.Message);
            return false;
        }
    }

    private bool ChooseInstallDir(bool first)
    {
        var dlg = new OpenFolderDialog
        {
            Title = first
                ? "Куда установить Innovation? Выберите папку: внутри неё будет создана папка Innovation"
                : "Выберите папку для новой установки Innovation",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        // ShowDialog returns bool?. A cancelled or closed dialog (false or null) leaves the
        // settings unchanged.
        if (dlg.ShowDialog(this) != true) return false;

        string chosen = dlg.FolderName;
        // A folder already named Innovation, or one holding a .innovation state folder, is used as
        // is. Otherwise an Innovation subfolder is appended, so D:\Games becomes
        // D:\Games\Innovation.
        bool isSelfNamed = Path.GetFileName(chosen.TrimEnd('\\'))
            .Equals("Innovation", StringComparison.OrdinalIgnoreCase);
        string dir = isSelfNamed || Directory.Exists(Path.Combine(chosen, ".innovation"))
            ? chosen
            : Path.Combine(chosen, "Innovation");

        // The resolved dir is tested, not the picked folder, so an appended Innovation subfolder
        // inside Program Files is also rejected.
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string pfx86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // Program Files itself and folders inside it, not "C:\Program Files Games".
        if ((dir + "\\").StartsWith(pf + "\\", StringComparison.OrdinalIgnoreCase) ||
            (dir + "\\").StartsWith(pfx86 + "\\", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show(this,
                "В Program Files нельзя записывать без прав администратора. Выберите другую папку, например на диске D:.",
                "Innovation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Не латинские символы в пути могут мешать игре: предупреждаем, но разрешаем.
        if (Regex.IsMatch(dir, @"[^\u0000-\u007F]") &&
            MessageBox.Show(this,
                "В пути есть не латинские символы (например, русские буквы). " +
                "Игра может работать нестабильно.\n\nВсё равно установить сюда?",
                "Innovation", MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes)
            return false;

        try
        {
            // CreateDirectory succeeds on an existing folder, so only the probe file proves write
            // access. The probe is deleted at once.
            Directory.CreateDirectory(dir);
            string probe = Path.Combine(dir, ".write-test");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "В эту папку нельзя записывать:\n" + ex.Message,
                "Innovation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // A new folder resets InstalledVersion to empty, which IsFreshInstall reads as a first
        // install.
        _settings.InstallDir = dir;
        _settings.InstalledVersion = "";
        _settings.Save();
        return true;
    }

    private bool HasEnoughSpace(Manifest manifest)
    {
        if (IsInstalled()) return true; // обновление заменяет файлы, считать не нужно
        try
        {
            // Needed space is the sum of the manifest file sizes plus a 500 MiB margin. For
            // example, files totalling 8 GiB need 8 GiB + 500 MiB free.
            long needed = manifest.Files.Sum(f => f.Size);
            // The drive comes from the root of the full path, so a relative or not-yet-created
            // folder still maps to its drive.
            var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(InstallDir))!);
            const long slack = 500L * 1024 * 1024; // запас 500 МБ
            if (drive.AvailableFreeSpace < needed + slack)
            {
                ShowError("Недостаточно места на диске",
                    $"Нужно около {FormatBytes(needed + slack)}, свободно {FormatBytes(drive.AvailableFreeSpace)}. Выберите другой диск.");
                return false;
            }
        }
        catch (Exception ex)
        {
            // If the check itself fails, the failure is logged and the install goes ahead instead
            // of being blocked.
            Log.Write("Не удалось проверить место на диске: " + ex.Message);
        }
        return true;
    }

    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        // Игры ещё нет: кнопка работает как «Установить»
        if (_awaitInstall)
        {
            // In install mode the first click confirms the folder. No opens the folder picker and
            // keeps install mode, so the next click asks again with the new folder.
            var ask = MessageBox.Show(this,
                $"Игра будет скачана в папку:\n{InstallDir}\n\nУстановить сюда?\n\nДа — начать загрузку, Нет — выбрать другое место.",
                "Innovation", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (ask != MessageBoxResult.Yes)
            {
                if (ChooseInstallDir(first: false)) UpdateFolderText();
                return;
            }
            _awaitInstall = false;
            PlayButton.Content = "ИГРАТЬ";
            await RunUpdateAsync(fullVerify: false);
            return;
        }

        try
        {
            // The exe path is resolved with Updater.SafePath against the install folder, the same
            // way IsInstalled checks it.
            string exe = Updater.SafePath(InstallDir, _settings.LaunchExe);
            PlayButton.IsEnabled = false;

            // Билет входа: лаунчер получает его у сервиса и передаёт игре переменной окружения.
            string? ticket = await FetchTicketAsync();

            // The game starts in the install folder with the manifest's arguments. UseShellExecute
            // must be false for psi.Environment to take effect.
            var psi = new System.Diagnostics.ProcessStartInfo(exe, _settings.LaunchArgs)
            {
                WorkingDirectory = InstallDir,
                UseShellExecute = false
            };
            // Without a ticket the game still starts, just without the variable.
            if (ticket != null) psi.Environment["INNOVATION_TICKET"] = ticket;
            System.Diagnostics.Process.Start(psi);
            // The launcher closes as soon as the process starts and does not wait for the game.
            Close();
        }
        catch (Exception ex)
        {
            PlayButton.IsEnabled = true;
            Log.Write($"Запуск игры не удался: {ex}");
            ShowError("Не удалось запустить игру", ex.Message);
        }
    }

    // Короткий таймаут: без билета игра всё равно запускается.
    private static readonly HttpClient TicketHttp = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// The ticket URL comes from an AssemblyMetadata attribute with the key TicketUrl. If there is
    /// none, no request is made and null is returned.
    /// </summary>
    private static async Task<string?> FetchTicketAsync()
    {
        string? url = Assembly.GetExecutingAssembly()
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "TicketUrl")?.Value;
        if (string.IsNullOrWhiteSpace(url)) return null;
        try
        {
            // The body is trimmed, so a trailing newline is accepted. It must then be "1.", 1 to
            // 12 digits, a dot, 16 lowercase hex digits, a dot and 32 lowercase hex digits.
            // Anything else is logged and discarded.
            string t = (await TicketHttp.GetStringAsync(url)).Trim();
            // Иной формат — сбой или подмена
            if (Regex.IsMatch(t, @"^1\.\d{1,12}\.[0-9a-f]{16}\.[0-9a-f]{32}$")) return t;
            Log.Write("Билет входа: сервис вернул не билет");
        }
        catch (Exception ex)
        {
            // Network errors and the 5-second timeout end here. The caller then launches the game
            // without a ticket.
            Log.Write("Билет входа не получен: " + ex.Message);
        }
        return null;
    }

    private async void OnVerify(object sender, RoutedEventArgs e) =>
        await RunUpdateAsync(fullVerify: true);

    private async void OnChangeFolder(object sender, RoutedEventArgs e)
    {
        // Ignored during a sync, when the Folder button is also disabled.
        if (_busy) return;
        // Captured before cancelling, because the countdown's finally clears _countdownCts once it
        // sees the cancellation.
        bool counting = _countdownCts != null;
        _countdownCts?.Cancel();
        bool installed = IsInstalled();
        if (installed &&
            MessageBox.Show(this,
                "Игра будет скачана в новую папку заново. Старая папка останется на диске, её можно удалить вручную.\n\nПродолжить?",
                "Innovation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            // Смена папки отменена — возобновляем обратный отсчёт
            if (counting) await CountdownThenUpdateAsync();
            return;
        }
        if (ChooseInstallDir(first: false))
        {
            // A folder that already holds an install is synced straight away. An empty or new
            // folder waits for an Install click.
            UpdateFolderText();
            // В новой папке уже есть игра — проверяем её, иначе ждём подтверждения установки
            if (IsInstalled()) await RunUpdateAsync(fullVerify: false);
            else ShowReadyToInstall();
        }
        else if (!installed)
        {
            // Первый запуск, выбор отменён: оставить готовность к установке
            ShowReadyToInstall();
        }
        else if (counting)
        {
            // Папка осталась прежней, проверка запланирована — обратный отсчёт возобновляем
            await CountdownThenUpdateAsync();
        }
    }

    private void OnDragWindow(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the mouse button is down, so it is called only while ButtonState
        // is Pressed.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    private void OnProgress(UpdateProgress p)
    {
        // Runs on the UI thread through Progress<T>. Each phase sets its own status text and bar.
        switch (p.Phase)
        {
            case UpdatePhase.Verifying:
                SetStatus("Проверка файлов…", $"{p.FilesDone:N0} из {p.FilesTotal:N0}");
                // Files done map to 0..100, so 250 of 1000 files is 25%. A zero total shows 0.
                SetProgress(p.FilesTotal == 0 ? 0 : p.FilesDone * 100.0 / p.FilesTotal);
                break;
            case UpdatePhase.Downloading:
                // A download phase with zero files means nothing needed downloading.
                if (p.FilesTotal == 0)
                {
                    SetStatus("Файлы актуальны", "");
                    break;
                }

                // Скорость обработки файлов: скользящее среднее (устойчивее мгновенной)
                long now = Environment.TickCount64;
                // A new sync run (tick cleared in RunUpdateAsync) or a drop in files done resets
                // the rate baseline and the monotonic bar.
                if (_fileTick == 0 || p.FilesDone < _fileCount)
                {
                    _lastPct = 0;
                    _fileTick = now;
                    _fileCount = p.FilesDone;
                    _filesPerSec = 0;
                }
                else if (now - _fileTick >= 2000)
                {
                    // The rate is sampled at most every 2 s. For example, 40 files in 2000 ms
                    // gives 20/s, and with a previous average of 10/s the new average is 10*0.7 +
                    // 20*0.3 = 13/s.
                    double inst = (p.FilesDone - _fileCount) * 1000.0 / (now - _fileTick);
                    _filesPerSec = _filesPerSec <= 0 ? inst : _filesPerSec * 0.7 + inst * 0.3;
                    _fileTick = now;
                    _fileCount = p.FilesDone;
                }

                // Полоса: 95% — готовность по байтам, последние 5% — по числу готовых
                // файлов; назад полоса не откатывается
                double bytesPct = p.BytesTotal == 0 ? 0 : p.BytesDone * 100.0 / p.BytesTotal;
                double filesPct = p.FilesTotal == 0 ? 0 : p.FilesDone * 100.0 / p.FilesTotal;
                // Below 99.5% of bytes, the bar shows bytesPct*0.95, so 50% of bytes shows 47.5%.
                // From there it shows 95 plus 5 times the file fraction, so 80% of files done
                // shows 99%.
                double percent = bytesPct < 99.5 ? bytesPct * 0.95 : 95 + 5 * filesPct / 100;
                percent = Math.Max(percent, _lastPct);
                _lastPct = percent;

                double remainingSec = 0;
                // Time left from bytes uses the reported speed, so 600 MB left at 10 MB/s gives 60
                // s.
                if (p.SpeedBytesPerSec > 1)
                    remainingSec = (p.BytesTotal - p.BytesDone) / p.SpeedBytesPerSec;
                // Once 95% of bytes are done, the file count dominates, so the file-rate estimate
                // can raise the ETA. For example, 300 files left at 20/s gives at least 15 s.
                if (_filesPerSec > 0.5 && bytesPct >= 95)
                    remainingSec = Math.Max(remainingSec, (p.FilesTotal - p.FilesDone) / _filesPerSec);
                string eta = remainingSec > 0 ? " · осталось " + FormatTime(remainingSec) : "";

                string speed = p.SpeedBytesPerSec > 1 ? " · " + FormatBytes((long)p.SpeedBytesPerSec) + "/с" : "";
                // IsFreshInstall is true while InstalledVersion is empty: before the first
                // successful sync, or after a folder change.
                SetStatus(IsFreshInstall() ? "Установка игры…" : "Загрузка обновлений…",
                    $"{FormatBytes(p.BytesDone)} из {FormatBytes(p.BytesTotal)} · файлов {p.FilesDone:N0} из {p.FilesTotal:N0}{speed}{eta}");
                SetProgress(percent);
                break;
            case UpdatePhase.Cleaning:
                SetStatus("Завершение…", "");
                break;
        }
    }

    private bool IsFreshInstall() => string.IsNullOrEmpty(_settings.InstalledVersion);

    private void SetStatus(string status, string detail)
    {
        StatusText.Text = status;
        DetailText.Text = detail;
        // Restores the normal colour that ShowError may have switched to the danger brush.
        StatusText.Foreground = (Brush)FindResource("TextBrush");
    }

    private void SetProgress(double percent)
    {
        // The label is hidden up to 0.5%, so a value of 0 shows an empty label rather than "0%".
        percent = Math.Clamp(percent, 0, 100);
        Progress.Value = percent;
        PercentText.Text = percent > 0.5 ? $"{percent:0}%" : "";
    }

    private void ShowError(string title, string detail)
    {
        StatusText.Text = title;
        StatusText.Foreground = (Brush)FindResource("DangerBrush");
        DetailText.Text = detail;
        // Play stays disabled until a later success calls SetReady. Verify becomes Retry and runs
        // a full verified sync.
        PlayButton.IsEnabled = false;
        VerifyButton.Content = "Повторить";
    }

    private void SetReady()
    {
        PlayButton.IsEnabled = true;
        VerifyButton.Content = "Проверить файлы";
    }

    private void SetBusy(bool busy)
    {
        // Ending a sync does not re-enable Play. Only SetReady does that, so an error leaves Play
        // off.
        if (busy) PlayButton.IsEnabled = false;
        VerifyButton.IsEnabled = !busy;
        FolderButton.IsEnabled = !busy;
    }

    private void UpdateFolderText() => FolderText.Text = "Папка: " + InstallDir;

    private static string FormatBytes(long bytes)
    {
        string[] units = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
        double v = bytes;
        int i = 0;
        // Divides by 1024 until the value is below 1024 or the unit reaches ТБ. 1536 bytes becomes
        // "1.5 КБ", while 500 bytes stays "500 Б" with no decimals.
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        return i == 0 ? $"{v:0} {units[i]}" : $"{v:0.#} {units[i]}";
    }

    private static string FormatTime(double seconds)
    {
        var t = TimeSpan.FromSeconds(Math.Max(0, seconds));
        // 3725 s formats as "1 ч 2 мин" and 75 s as "1 мин 15 с". Negative input formats as "0 с".
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours} ч {t.Minutes} мин";
        if (t.TotalMinutes >= 1) return $"{t.Minutes} мин {t.Seconds} с";
        return $"{t.Seconds} с";
    }
}
