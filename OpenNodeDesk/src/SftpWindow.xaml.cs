/*
 * Browses a remote file system over SFTP in a WPF window. It connects when the window loads, lists
 * a remote directory, uploads chosen local files into that directory and downloads one selected
 * file. Blocking SSH.NET calls run inside Task.Run, and the results are applied to controls after
 * the await. `_path` holds the directory last listed successfully. `_busy`, set through `SetBusy`,
 * either disables the controls or makes the handlers return early, so only one connect, listing or
 * transfer runs at a time. The client is disposed when the window closes.
 */
using Microsoft.Win32;
using OpenNodeDesk.Services;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OpenNodeDesk;

public partial class SftpWindow : Window
{
    public const string ResTitle = "Sftp_Title";
    public const string ResUpload = "Sftp_Upload";
    public const string ResDownload = "Sftp_Download";
    public const string ResRefresh = "Sftp_Refresh";
    public const string ResUp = "Sftp_Up";
    public const string ResGo = "Sftp_Go";
    public const string ResName = "Sftp_Name";
    public const string ResSize = "Sftp_Size";
    public const string ResModified = "Sftp_Modified";

    /// <summary>
    /// Called once, in `ConnectAsync` on a worker thread; it must return a client that
    /// `ConnectAsync` then connects.
    /// </summary>
    private readonly Func<SftpClient> _clientFactory;
    private readonly string _endpoint;
    /// <summary>
    /// Null before the connection succeeds and after the window closes. Handlers copy it to a local
    /// first, so a close during a transfer cannot null it under them.
    /// </summary>
    private SftpClient? _client;
    /// <summary>
    /// Changes only after a listing succeeds, so a failed navigation keeps the previous directory.
    /// </summary>
    private string _path = "/";
    private bool _busy;

    private static LocalizationManager L10n => LocalizationManager.Instance;

    public SftpWindow(string assetName, string endpoint, Func<SftpClient> clientFactory)
    {
        InitializeComponent();
        _clientFactory = clientFactory;
        _endpoint = endpoint;
        Title = L10n[ResTitle] + " - " + assetName;

        // Connecting starts once the window is shown, so the busy state and status text are
        // visible during it.
        Loaded += async (_, _) => await ConnectAsync();
        Closed += (_, _) =>
        {
            // Errors from disposing are ignored because the window is already gone.
            try
            {
                _client?.Dispose();
            }
            catch
            {
            }
            _client = null;
        };
    }

    private async Task ConnectAsync()
    {
        SetBusy(true, L10n.Format("Output_TransferConnecting", _endpoint));
        try
        {
            // `_client` is assigned only after `Connect` returns, so a failed connect leaves it
            // null and every button stays disabled.
            _client = await Task.Run(() => { var client = _clientFactory(); client.Connect(); return client; });
            // Busy is cleared before listing because `LoadDirectoryAsync` sets it again. This call
            // also re-evaluates the buttons now that `_client` is set.
            SetBusy(false);
            await LoadDirectoryAsync(_path);
        }
        catch (Exception ex)
        {
            SetBusy(false);
            TxtStatus.Text = L10n.Format("Sftp_ConnectFailed", ex.Message);
        }
    }

    private async Task LoadDirectoryAsync(string path)
    {
        SftpClient? client = _client;
        if (client is null)
            return;

        SetBusy(true, path);
        try
        {
            // Drops "." and "..", puts directories first, then sorts names ignoring case. Example:
            // dir "src" with files "b.txt" and "A.md" gives "src", "A.md", "b.txt".
            List<SftpEntry> entries = await Task.Run(() =>
                client.ListDirectory(path)
                    .Where(f => f.Name is not "." and not "..")
                    .Select(f => new SftpEntry(f))
                    .OrderByDescending(e => e.IsDirectory)
                    .ThenBy(e => e.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList());
            _path = path;
            TxtPath.Text = path;
            LstFiles.ItemsSource = entries;
            TxtStatus.Text = L10n.Format("Sftp_EntryCount", path, entries.Count);
        }
        catch (Exception ex)
        {
            // The list and `_path` keep their previous values on failure.
            TxtStatus.Text = L10n.Format("Sftp_ListFailed", ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void BtnUpload_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        SftpClient? client = _client;
        if (client is null)
        {
            TxtStatus.Text = L10n["Sftp_NotConnected"];
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = L10n["Sftp_UploadTitle"],
            Filter = L10n["Sftp_AllFiles"],
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true)
            return;

        SetBusy(true, L10n["Sftp_UploadTitle"]);
        try
        {
            // Captured before the worker starts, so every file goes to the directory shown when
            // the upload began.
            string targetDir = _path;
            await Task.Run(() =>
            {
                // Files go up one after another; if one throws, the rest are skipped and those
                // already sent stay on the server.
                foreach (string localPath in dialog.FileNames)
                {
                    using FileStream stream = File.OpenRead(localPath);
                    // The remote name is the local file name under `targetDir`, and `true`
                    // overwrites an existing file. Example: C:\x\a.txt into "/home/u/" becomes
                    // "/home/u/a.txt".
                    client.UploadFile(stream, Combine(targetDir, Path.GetFileName(localPath)), true, null);
                }
            });
            await LoadDirectoryAsync(_path);
            // Set after the refresh so the uploaded count replaces the listing's entry-count
            // message.
            TxtStatus.Text = L10n.Format("Sftp_UploadDone", dialog.FileNames.Length);
        }
        catch (Exception ex)
        {
            TxtStatus.Text = L10n.Format("Sftp_TransferFailed", ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void BtnDownload_Click(object sender, RoutedEventArgs e)
    {
        if (_busy)
            return;
        SftpClient? client = _client;
        if (client is null)
        {
            TxtStatus.Text = L10n["Sftp_NotConnected"];
            return;
        }
        if (LstFiles.SelectedItem is not SftpEntry entry)
        {
            TxtStatus.Text = L10n["Sftp_SelectFile"];
            return;
        }
        if (entry.IsDirectory)
        {
            TxtStatus.Text = L10n["Sftp_DirNotFile"];
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = L10n["Sftp_DownloadTitle"],
            FileName = entry.Name
        };
        if (dialog.ShowDialog(this) != true)
            return;

        SetBusy(true, entry.Name);
        try
        {
            // The full path comes from the listing, not from `_path`.
            string remotePath = entry.FullName;
            string localPath = dialog.FileName;
            await Task.Run(() =>
            {
                using FileStream stream = File.Create(localPath);
                client.DownloadFile(remotePath, stream, null);
            });
            TxtStatus.Text = L10n.Format("Sftp_DownloadDone", localPath);
        }
        catch (Exception ex)
        {
            TxtStatus.Text = L10n.Format("Sftp_TransferFailed", ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Refresh and Up skip the `_busy` check; `SetBusy` disables these buttons instead.
    /// </summary>
    private async void BtnRefresh_Click(object sender, RoutedEventArgs e) =>
        await LoadDirectoryAsync(_path);

    private async void BtnUp_Click(object sender, RoutedEventArgs e) =>
        await LoadDirectoryAsync(ParentOf(_path));

    private async void BtnGo_Click(object sender, RoutedEventArgs e) =>
        await NavigateToTypedPath();

    private async void TxtPath_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;
        // Marked handled so Enter goes no further than this box.
        e.Handled = true;
        await NavigateToTypedPath();
    }

    private Task NavigateToTypedPath()
    {
        // Go stays enabled while busy, so no listing starts beside one or a transfer still running.
        if (_busy)
            return Task.CompletedTask;
        string target = TxtPath.Text.Trim();
        // A blank box means the root "/".
        return LoadDirectoryAsync(string.IsNullOrEmpty(target) ? "/" : target);
    }

    private async void LstFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicking a file does nothing; only directories are opened.
        if (!_busy && LstFiles.SelectedItem is SftpEntry entry && entry.IsDirectory)
            await LoadDirectoryAsync(Combine(_path, entry.Name));
    }

    /// <summary>
    /// Buttons need both idle state and a client, while the path box needs only idle state. A null
    /// status keeps the current text.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        BtnUpload.IsEnabled = !busy && _client is not null;
        BtnDownload.IsEnabled = !busy && _client is not null;
        BtnRefresh.IsEnabled = !busy && _client is not null;
        BtnUp.IsEnabled = !busy && _client is not null;
        TxtPath.IsEnabled = !busy;
        if (status is not null)
            TxtStatus.Text = status;
    }

    /// <summary>
    /// Example: ("/home/", "a") gives "/home/a", and ("/", "etc") gives "/etc".
    /// </summary>
    private static string Combine(string parent, string name) =>
        parent.TrimEnd('/') + "/" + name;

    /// <summary>
    /// Example: "/home/user/" trims to "/home/user", the last '/' is at 5, giving "/home". "/home"
    /// has its '/' at 0, giving "/", and "/" trims to "" with index -1, giving "/".
    /// </summary>
    private static string ParentOf(string path)
    {
        string trimmed = path.TrimEnd('/');
        int index = trimmed.LastIndexOf('/');
        return index > 0 ? trimmed[..index] : "/";
    }

    /// <summary>
    /// Divides by 1024 until under 1024 or at TB. Example: 1536 gives "1.5 KB", 1048576 gives "1
    /// MB" since "0.#" drops ".0", and 1023 stays "1023 B".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] unit = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        int i = 0;
        while (size >= 1024 && i < unit.Length - 1)
        {
            size /= 1024;
            i++;
        }

        return i == 0 ? $"{bytes} B" : $"{size:0.#} {unit[i]}";
    }

    /// <summary>
    /// List row built once from an `ISftpFile`, so binding reads plain strings instead of the SFTP
    /// object. `DisplayName` adds a trailing '/' to directories.
    /// </summary>
    public sealed class SftpEntry
    {
        public SftpEntry(ISftpFile file)
        {
            Name = file.Name;
            IsDirectory = file.IsDirectory;
            FullName = file.FullName;
            // Directories show "-" instead of a size.
            SizeText = file.IsDirectory ? "-" : FormatSize(file.Attributes.Size);
            ModifiedText = file.Attributes.LastWriteTime.ToString("yyyy-MM-dd HH:mm");
        }

        public string Name { get; }
        public bool IsDirectory { get; }
        public string FullName { get; }
        public string SizeText { get; }
        public string ModifiedText { get; }
        public string DisplayName => IsDirectory ? Name + "/" : Name;

        private static string FormatSize(long bytes) => SftpWindow.FormatSize(bytes);
    }
}
