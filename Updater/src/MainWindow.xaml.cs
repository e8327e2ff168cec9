/*
 * Runs a one-shot file-replacement updater driven by a JSON manifest named on the command line.
 * The constructor parses the arguments and picks the UI language. The Loaded handler then runs
 * StartUpdateAsync, which reads and validates the manifest, waits for the client process to exit,
 * swaps each file on a worker thread through a .new/.bak rename sequence, and deletes the staging
 * folder. SetProgress and SetStatus carry updates from worker threads to the UI thread. The wait
 * and the file loop share one cancellation source, which the Cancel button trips. Close can
 * relaunch the client from the last manifest read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using Updater.DataModels;

namespace Updater
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by the process wait and the file loop. The Cancel button cancels it and nothing
        /// here replaces it, so a cancelled run cannot be resumed.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private bool _isEnglish = false;
        /// <summary>
        /// Path given after --apply. Its parent folder is also the staging folder that
        /// CleanupTempDirectory may delete.
        /// </summary>
        private string _manifestPath = null;
        /// <summary>
        /// Process id given after --wait-process. It stays 0 when the option is absent or
        /// unparsable, and 0 skips the wait.
        /// </summary>
        private int _waitProcessId = 0;
        private bool _restartClient = false;
        private string _languageFromArgs = null;
        /// <summary>
        /// Set as soon as the JSON is deserialized and before validation, so Close can still reach
        /// a manifest that later failed its checks.
        /// </summary>
        private UpdaterManifest _currentManifest = null;

        public MainWindow()
        {
            InitializeComponent();

            // Arguments must be parsed before UpdateControlsByLanguage, because --lang decides the
            // language.
            ParseCommandLineArgs();
            UpdateControlsByLanguage();

            // The update starts only once the window has loaded, so status text and progress are
            // visible during the client wait.
            this.Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// async void is required for an event handler, so every exception is caught here rather
        /// than left to escape to the dispatcher. Any failure or cancellation ends with Close
        /// enabled and the message shown in the status line.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await StartUpdateAsync();
            }
            catch (OperationCanceledException)
            {
                SetStatus("Update canceled.", "更新已取消。");
                buttonClose.IsEnabled = true;
            }
            catch (Exception ex)
            {
                SetStatus("Update failed: " + ex.Message, "更新失败：" + ex.Message);
                buttonClose.IsEnabled = true;
            }
        }

        /// <summary>
        /// Matches four switches ignoring case and skips argv[0], the executable. An option that
        /// takes a value consumes the next argument only when one exists, so a trailing --apply
        /// with nothing after it is ignored. Unknown arguments are skipped, and a repeated option
        /// overwrites the earlier value. Example: --apply m.json --wait-process 1234 --restart sets
        /// the manifest path, pid 1234 and the restart flag.
        /// </summary>
        private void ParseCommandLineArgs()
        {
            string[] argv = Environment.GetCommandLineArgs();

            for (int i = 1; i < argv.Length; i++)
            {
                string arg = argv[i];

                if (string.Equals(arg, "--apply", StringComparison.OrdinalIgnoreCase) && i + 1 < argv.Length)
                {
                    _manifestPath = argv[i + 1];
                    i++;
                }
                else if (string.Equals(arg, "--wait-process", StringComparison.OrdinalIgnoreCase) && i + 1 < argv.Length)
                {
                    // TryParse writes 0 on failure, so a non-numeric id leaves no wait.
                    int.TryParse(argv[i + 1], out _waitProcessId);
                    i++;
                }
                else if (string.Equals(arg, "--restart", StringComparison.OrdinalIgnoreCase))
                {
                    _restartClient = true;
                }
                else if (string.Equals(arg, "--lang", StringComparison.OrdinalIgnoreCase) && i + 1 < argv.Length)
                {
                    _languageFromArgs = argv[i + 1];
                    i++;
                }
            }
        }

        private void UpdateControlsByLanguage()
        {
            // 优先使用命令行传来的语言参数，因为 Updater 是独立进程
            if (!string.IsNullOrWhiteSpace(_languageFromArgs))
            {
                // Only en-US or en, in any letter case, select English. Any other value, such as
                // en-GB, falls back to Chinese.
                _isEnglish = string.Equals(_languageFromArgs, "en-US", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(_languageFromArgs, "en", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                try
                {
                    // Without --lang, the shared global language decides, and only an exact en-US
                    // selects English.
                    _isEnglish = Global.m_instance.m_strCurrentLanguage == "en-US";
                }
                catch
                {
                    _isEnglish = false;
                }
            }

            if (_isEnglish)
            {
                this.Title = "Updater";
                textBlockTitle.Text = "Software Update";
                textBlockStatus.Text = "Preparing update...";
                textBlockProgress.Text = "0%";
                buttonCancel.Content = "Cancel";
                buttonClose.Content = "Close";
            }
            else
            {
                this.Title = "更新程序";
                textBlockTitle.Text = "软件更新";
                textBlockStatus.Text = "正在准备更新...";
                textBlockProgress.Text = "0%";
                buttonCancel.Content = "取消";
                buttonClose.Content = "关闭";
            }
        }

        /// <summary>
        /// Progress milestones are 5 after validation, 15 once the client has exited, 15 to 95
        /// across the files, then 98 and 100. Every failure is thrown to MainWindow_Loaded.
        /// Failures before ApplyUpdateFilesAsync leave all target files untouched.
        /// </summary>
        private async Task StartUpdateAsync()
        {
            if (string.IsNullOrWhiteSpace(_manifestPath))
            {
                throw new Exception("缺少启动参数 --apply。");
            }

            if (!File.Exists(_manifestPath))
            {
                throw new Exception("更新清单文件不存在：" + _manifestPath);
            }

            SetProgress(0);
            SetStatus("Reading update manifest...", "正在读取更新清单...");

            string json = File.ReadAllText(_manifestPath, Encoding.UTF8);
            // Json.NET returns null for input such as an empty file or the literal null, hence the
            // check below.
            UpdaterManifest manifest = JsonConvert.DeserializeObject<UpdaterManifest>(json);
            _currentManifest = manifest;

            if (manifest == null)
                throw new Exception("更新清单解析失败。");

            if (manifest.files == null || manifest.files.Count <= 0)
                throw new Exception("更新清单中没有需要替换的文件。");

            // Validation runs before waiting for the client, so a bad manifest fails before any
            // file is replaced.
            ValidateManifest(manifest);

            UpdateProductBranding(manifest);
            SetProgress(5);

            await WaitClientProcessExitAsync(_waitProcessId, _cts.Token);

            SetProgress(15);

            await ApplyUpdateFilesAsync(manifest, _cts.Token);

            SetProgress(95);

            CleanupTempDirectory(manifest);
            SetProgress(98);

            SetProgress(100);
            SetStatus("Download completed. Click \"Close\" to restart the software.", "下载已完成，点击“关闭”按钮重启软件。");

            // After success Cancel is disabled and Close is the only action, which also performs
            // the optional restart.
            buttonCancel.IsEnabled = false;
            buttonClose.IsEnabled = true;
        }

        

        /// <summary>
        /// Checks the whole manifest up front and throws on the first problem found. The edition
        /// chooses which file names are allowed, and a blank edition is inferred from display_name.
        /// Each entry must have a unique allowed name and an existing staged source. Its target
        /// must resolve to exactly program_dir plus that name, so each write lands directly in
        /// program_dir under its own name.
        /// </summary>
        private void ValidateManifest(UpdaterManifest manifest)
        {
            // Example: an edition of " AI " becomes "ai". A null edition becomes empty and is then
            // inferred.
            string editionNorm = (manifest.edition ?? "").Trim().ToLowerInvariant();

            if (string.IsNullOrWhiteSpace(editionNorm))
            {
                if (string.Equals(manifest.display_name, "MacroMax AI", StringComparison.OrdinalIgnoreCase))
                    editionNorm = "ai";
                else if (string.Equals(manifest.display_name, "MacroMax Lite", StringComparison.OrdinalIgnoreCase))
                    editionNorm = "lite";
            }

            // Any other value is rejected here, including an edition that could not be inferred.
            if (editionNorm != "ai" && editionNorm != "lite")
                throw new Exception("更新清单 edition 无效：" + (manifest.edition ?? "<empty>"));

            if (string.IsNullOrWhiteSpace(manifest.program_dir))
                throw new Exception("更新清单 program_dir 为空。");

            if (!Directory.Exists(manifest.program_dir))
                throw new Exception("程序目录不存在：" + manifest.program_dir);

            // client_exe is optional, but when present it must lie under program_dir.
            // RestartClient checks this again before launching.
            if (!string.IsNullOrWhiteSpace(manifest.client_exe) && !IsPathWithinDirectory(manifest.client_exe, manifest.program_dir))
            {
                throw new Exception("主程序路径不在程序目录内：" + manifest.client_exe);
            }

            // AI 版允许更新的文件
            HashSet<string> aiAllowedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "MacroMax.exe",
                "MMaxLab.exe",
                "mil.dll",
                "avx.dll",

            };

            // Lite 版允许更新的文件
            HashSet<string> liteAllowedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "MacroMax.exe",
                "avx.dll",

            };

            // Any edition other than lite has already been rejected unless it is ai, so this
            // choice covers both allowed cases.
            HashSet<string> allowedNames = editionNorm == "lite" ? liteAllowedNames : aiAllowedNames;

            HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (UpdaterPendingFileInfo file in manifest.files)
            {
                if (file == null)
                    throw new Exception("更新清单中存在空文件项。");

                if (string.IsNullOrWhiteSpace(file.name))
                    throw new Exception("更新清单中存在 name 为空的文件项。");

                if (!allowedNames.Contains(file.name))
                    throw new Exception("更新清单包含不属于 " + editionNorm + " 版本的文件：" + file.name);

                // Add returns false for a name already seen, ignoring case, so MacroMax.exe and
                // macromax.exe count as duplicates.
                if (!seenNames.Add(file.name))
                    throw new Exception("更新清单中存在重复文件：" + file.name);

                if (string.IsNullOrWhiteSpace(file.source_path))
                    throw new Exception("更新清单中 source_path 为空：" + file.name);

                if (string.IsNullOrWhiteSpace(file.target_path))
                    throw new Exception("更新清单中 target_path 为空：" + file.name);

                if (!File.Exists(file.source_path))
                    throw new Exception("临时更新文件不存在：" + file.source_path);

                if (!IsPathWithinDirectory(file.target_path, manifest.program_dir))
                {
                    throw new Exception("目标文件路径不在程序目录内：" + file.target_path);
                }

                // 防止 name 和 target_path 的文件名不一致
                string expectedTargetPath = Path.GetFullPath(Path.Combine(manifest.program_dir, file.name));
                // Example: program_dir C:\App and name avx.dll expect C:\App\avx.dll. A target of
                // C:\App\sub\avx.dll passes the containment check above but fails here.
                string actualTargetPath = Path.GetFullPath(file.target_path);

                if (!string.Equals(expectedTargetPath, actualTargetPath, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("目标文件路径与文件名不匹配：" + file.name);
            }
        }

        /// <summary>
        /// Compares fully resolved paths as case-insensitive strings, so segments such as .. are
        /// resolved before the prefix test. The added trailing separator stops a sibling such as
        /// C:\AppData from counting as inside C:\App. The directory itself, C:\App, does not match
        /// either.
        /// </summary>
        private bool IsPathWithinDirectory(string path, string directory)
        {
            string fullPath = Path.GetFullPath(path);
            string fullDir = Path.GetFullPath(directory);

            if (!fullDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                fullDir += Path.DirectorySeparatorChar.ToString();
            }

            return fullPath.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A non-positive id means there is nothing to wait for, so the method only makes a short
        /// cancellable pause. Otherwise it polls the process on a worker thread in 300 ms slices
        /// and checks the token between slices. Cancelling throws OperationCanceledException, which
        /// is then reported as canceled.
        /// </summary>
        private async Task WaitClientProcessExitAsync(int processId, CancellationToken cancellationToken)
        {
            if (processId <= 0)
            {
                SetStatus("Preparing to replace files...", "正在准备替换文件...");
                await Task.Delay(500, cancellationToken);
                return;
            }

            SetStatus("Waiting for application to exit...", "正在等待主程序退出...");

            await Task.Run(() =>
            {
                try
                {
                    // Only ArgumentException is absorbed. Any other exception from opening or
                    // waiting on the process fails the update.
                    using (Process p = Process.GetProcessById(processId))
                    {
                        while (!p.HasExited)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            if (p.WaitForExit(300))
                            {
                                break;
                            }
                        }
                    }
                }
                catch (ArgumentException)
                {
                    // 进程已经不存在，说明主程序已经退出，可以继续覆盖文件。
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Runs the copy loop on a worker thread so the window stays responsive. Cancellation is
        /// checked only between files, so a swap that has started finishes. A failing file stops
        /// the loop, and the files before it stay replaced.
        /// </summary>
        private async Task ApplyUpdateFilesAsync(UpdaterManifest manifest, CancellationToken cancellationToken)
        {
            await Task.Run(() =>
            {
                int total = manifest.files.Count;
                for (int i = 0; i < total; i++)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    UpdaterPendingFileInfo file = manifest.files[i];
                    SetStatus("Replacing file: " + file.name, "正在替换文件：" + file.name);

                    // The hash is checked before the swap, so a mismatching file throws before its
                    // target is touched.
                    VerifyFileSha256IfNeeded(file);
                    ReplaceSingleFile(file);

                    // Spreads the files over 15 to 95 percent. With 4 files, the first ends at 15
                    // + 1 * 80 / 4 = 35 and the last at 95.
                    double percent = 15 + ((i + 1) * 80.0 / total);
                    SetProgress(percent);
                }
            }, cancellationToken);
        }

        private void VerifyFileSha256IfNeeded(UpdaterPendingFileInfo file)
        {
            // An empty sha256 skips the check. Otherwise the comparison ignores case, because
            // GetFileSha256 returns lowercase hex while the manifest value may be uppercase.
            if (string.IsNullOrWhiteSpace(file.sha256))
                return;

            string actual = GetFileSha256(file.source_path);
            if (!string.Equals(actual, file.sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("SHA256 校验失败：" + file.name + "，服务端：" + file.sha256 + "，本地：" + actual);
            }
        }

        /// <summary>
        /// The source is copied to ".new" first, so a failed copy leaves the target intact. Then
        /// target moves to ".bak", ".new" moves to target, and ".bak" is deleted if it can be.
        /// </summary>
        private void ReplaceSingleFile(UpdaterPendingFileInfo file)
        {
            string targetPath = file.target_path;
            string sourcePath = file.source_path;

            string targetDir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrWhiteSpace(targetDir) && !Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            string newPath = targetPath + ".new";
            string bakPath = targetPath + ".bak";

            // Any leftover .new is removed first so the copy starts from a clean slot.
            if (File.Exists(newPath))
                File.Delete(newPath);

            File.Copy(sourcePath, newPath, true);

            // A leftover .bak must be gone before the target is moved there, because File.Move
            // throws when the destination already exists.
            if (File.Exists(bakPath))
                File.Delete(bakPath);

            // Records whether this call moved the original aside, so rollback only restores a .bak
            // it created itself.
            bool backupCreated = false;

            try
            {
                if (File.Exists(targetPath))
                {
                    File.Move(targetPath, bakPath);
                    backupCreated = true;
                }

                // If this move fails, the target slot is empty and the rollback below moves .bak
                // back.
                File.Move(newPath, targetPath);

                // The new file is already in place, so a .bak that cannot be deleted is left behind;
                // the next run deletes it before its own swap.
                try
                {
                    if (File.Exists(bakPath))
                        File.Delete(bakPath);
                }
                catch
                {
                }
            }
            catch
            {
                // 回滚：如果 .new 已经生成但没有成功替换，把 .new 删除。
                // 如果原文件已经被移动到 .bak，则尽量还原。
                try
                {
                    if (File.Exists(newPath))
                        File.Delete(newPath);
                }
                catch
                {
                }

                try
                {
                    // Restores only while the target slot is still empty, so a file that did land
                    // is never overwritten.
                    if (backupCreated && File.Exists(bakPath) && !File.Exists(targetPath))
                    {
                        File.Move(bakPath, targetPath);
                    }
                }
                catch
                {
                }

                // Errors during rollback are swallowed so that the original exception reaches the
                // caller.
                throw;
            }
        }

        private void CleanupTempDirectory(UpdaterManifest manifest)
        {
            try
            {
                string tempDir = Path.GetDirectoryName(_manifestPath);

                if (!string.IsNullOrWhiteSpace(tempDir) && Directory.Exists(tempDir))
                {
                    string tempDirFull = Path.GetFullPath(tempDir)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                    string expectedUpdateTemp = Path.GetFullPath(
                        Path.Combine(manifest.program_dir, "update_temp")
                    ).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                    // 只有 manifest 文件位于「程序目录\update_temp」里面，才删除它的父目录
                    if (string.Equals(tempDirFull, expectedUpdateTemp, StringComparison.OrdinalIgnoreCase) ||
                        tempDirFull.StartsWith(expectedUpdateTemp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.Delete(tempDirFull, true);
                    }
                }
            }
            catch
            {
                // 清理失败不影响主流程
            }
        }
        private void UpdateProductBranding(UpdaterManifest manifest)
        {
            // With no usable display_name, a known app_id supplies the name. Otherwise the default
            // titles from UpdateControlsByLanguage stay.
            string productName = manifest == null ? null : manifest.display_name;

            if (string.IsNullOrWhiteSpace(productName) && manifest != null)
            {
                // 兼容 display_name 为空，但 app_id 存在的情况
                if (string.Equals(manifest.app_id, "MacroMax", StringComparison.OrdinalIgnoreCase))
                    productName = "MacroMax";
                else if (string.Equals(manifest.app_id, "MMaxLab", StringComparison.OrdinalIgnoreCase))
                    productName = "MMaxLab";
            }

            if (string.IsNullOrWhiteSpace(productName))
                return;

            productName = productName.Trim();

            // 只改 Updater 自己的窗口标题和标题栏
            Title = _isEnglish
                ? productName + " Updater"
                : productName + " 更新程序";

            textBlockTitle.Text = _isEnglish
                ? productName + " Software Update"
                : productName + " 软件更新";
        }
        /// <summary>
        /// Does nothing when client_exe is empty, missing or outside program_dir, because Close can
        /// run after the manifest was rejected. UseShellExecute starts it as a
        /// separate process that is not tied to the updater.
        /// </summary>
        private void RestartClient(UpdaterManifest manifest)
        {
            if (string.IsNullOrWhiteSpace(manifest.client_exe))
                return;

            if (!File.Exists(manifest.client_exe))
                return;

            if (string.IsNullOrWhiteSpace(manifest.program_dir) || !IsPathWithinDirectory(manifest.client_exe, manifest.program_dir))
                return;

            SetStatus("Restarting application...", "正在重启主程序...");

            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = manifest.client_exe;
            // The client starts with its own folder as working directory rather than the
            // updater's.
            psi.WorkingDirectory = Path.GetDirectoryName(manifest.client_exe);
            psi.UseShellExecute = true;

            Process.Start(psi);
        }

        /// <summary>
        /// Returns the hash as 64 lowercase hex characters, two per byte from the x2 format.
        /// </summary>
        private string GetFileSha256(string filePath)
        {
            using (SHA256 sha256 = SHA256.Create())
            {
                using (FileStream fs = File.OpenRead(filePath))
                {
                    byte[] hashBytes = sha256.ComputeHash(fs);
                    StringBuilder sb = new StringBuilder();

                    for (int i = 0; i < hashBytes.Length; i++)
                    {
                        sb.Append(hashBytes[i].ToString("x2"));
                    }

                    return sb.ToString();
                }
            }
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it re-invokes itself synchronously
        /// through the dispatcher. Values are clamped to 0 to 100 and shown rounded, so 36.7
        /// displays as 37%.
        /// </summary>
        private void SetProgress(double value)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => SetProgress(value)));
                return;
            }

            value = Math.Max(0, Math.Min(100, value));
            progressBarUpdate.Value = value;
            textBlockProgress.Text = string.Format("{0:0}%", value);
        }

        /// <summary>
        /// Callers always pass both texts. _isEnglish, set once in the constructor, picks which one
        /// is shown.
        /// </summary>
        private void SetStatus(string english, string chinese)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(new Action(() => SetStatus(english, chinese)));
                return;
            }

            textBlockStatus.Text = _isEnglish ? english : chinese;
        }

        /// <summary>
        /// Cancellation is cooperative. The run stops at the next token check, and
        /// MainWindow_Loaded then reports the cancel and enables Close.
        /// </summary>
        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            _cts.Cancel();
            buttonCancel.IsEnabled = false;
            SetStatus("Canceling update...", "正在取消更新...");
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            // Relaunches only when --restart was given and a manifest was read. This can also
            // happen after a failed or cancelled run, which is why RestartClient checks the paths
            // again.
            if (_restartClient && _currentManifest != null)
            {
                RestartClient(_currentManifest);
            }

            this.Close();
        }
    }
}
