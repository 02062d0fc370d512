// Stand-in for the host's UI foundation: themed user control, localization lookup, MVVM base types.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Input;

namespace SDM.UI.Foundation
{
    /// <summary>The host applies its theme to controls of this type; the stand-in uses the default look.</summary>
    public class ThemedUserControl : UserControl;
}

namespace SDM.UI.Foundation.Localization
{
    /// <summary>Text lookup by key; the stand-in has no translation tables, so each key gives its default text.</summary>
    public static class Loc
    {
        public static string T(string key, string defaultText) => defaultText;
    }
}

namespace SDM.UI.Foundation.Mvvm
{
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            return true;
        }
    }

    /// <summary>A command whose CanExecute is re-queried through WPF's CommandManager.</summary>
    public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
    {
        public RelayCommand(Action execute, Func<object?, bool>? canExecute = null) : this(_ => execute(), canExecute)
        {
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

        public void Execute(object? parameter) => execute(parameter);
    }
}
