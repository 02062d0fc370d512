// Stand-in for the host's file dialog service: WPF's common open and save dialogs.
using Microsoft.Win32;
using SDM.Core.Abstractions;

namespace SDM.UI.Foundation;

/// <summary>Returns the chosen paths, or null when the dialog is cancelled.</summary>
public sealed class FileDialogService : IFileDialogService
{
    public string[]? ShowOpenFileDialog(string title, string filter, string? initialDirectory = null, bool multiSelect = false)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter, InitialDirectory = initialDirectory ?? string.Empty, Multiselect = multiSelect };
        return dialog.ShowDialog() == true ? dialog.FileNames : null;
    }

    public string? ShowSaveFileDialog(string title, string filter, string? defaultFileName = null, string? initialDirectory = null)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = filter, FileName = defaultFileName ?? string.Empty, InitialDirectory = initialDirectory ?? string.Empty };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }
}
