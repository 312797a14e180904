// Plain stand-in of the host's wizard and view types (WPF; the host is not part of this project).
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Finkit.ManicTime.Client.Views;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Client.Main.Views
{
    /// <summary>Base of the host's pages.</summary>
    public class ViewControl : UserControl
    {
    }

    /// <summary>
    /// Gives the host's wizard pages, commands, dialogs and translations simple WPF-based forms:
    /// state changes raise PropertyChanged, and wizard events go straight to their subscribers.
    /// </summary>
    public class TimelineEditorWizardState
    {
        public Timeline EditedTimeline { get; set; }
        public event Action<Timeline> TimelineAdded = delegate { };
        public event Action<Timeline> TimelineUpdated = delegate { };

        public void AddTimeline(Timeline timeline) => TimelineAdded(timeline);
        public void UpdateTimeline(Timeline timeline) => TimelineUpdated(timeline);
    }

    /// <summary>One page of a host wizard.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        private bool isRefreshing;
        private bool showCancelButton;

        public string Name { get; set; }
        public string HelpTopic { get; set; }
        public TState State { get; set; }
        public object WindowHost { get; set; }

        public bool IsRefreshing
        {
            get => isRefreshing;
            set { isRefreshing = value; OnPropertyChanged(nameof(IsRefreshing)); }
        }

        public bool ShowCancelButton
        {
            get => showCancelButton;
            set { showCancelButton = value; OnPropertyChanged(nameof(ShowCancelButton)); }
        }

        public virtual bool IsLastPage => false;

        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        public event Action<MessageButtons> CloseRequested = delegate { };

        public virtual void OnViewLoaded(bool isReloaded)
        {
        }

        public abstract Task<bool> CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        public void Cancel() => OnCancel();

        protected virtual void OnCancel()
        {
        }

        protected void OnCloseRequested(MessageButtons button) => CloseRequested(button);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
    }
}

namespace Finkit.ManicTime.Client.Views
{
    public enum MessageButtons { Ok, Cancel }

    public static class ViewHelper
    {
        /// <summary>
        /// The buttons argument is ignored, so the box shows only an OK button.
        /// </summary>
        public static void ShowMessage(Window owner, string message, string caption, MessageButtons buttons) =>
            MessageBox.Show(owner, message, caption);

        /// <summary>
        /// windowHost is ignored; a null error shows nothing.
        /// </summary>
        public static void ShowError(object windowHost, Exception error)
        {
            if (error != null)
                MessageBox.Show(error.Message);
        }
    }
}

namespace Finkit.ManicTime.Common.Core
{
    public class DelegateCommand(Action execute) : ICommand
    {
        private bool canExecute = true;

        public bool CanExecute
        {
            get => canExecute;
            set { canExecute = value; CanExecuteChanged?.Invoke(this, EventArgs.Empty); }
        }

        public event EventHandler CanExecuteChanged;

        bool ICommand.CanExecute(object parameter) => CanExecute;

        public void Execute(object parameter) => execute();
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's translations: the stand-in answers with the key.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        public static System.Windows.Media.Color FromArgb(int argb) =>
            System.Windows.Media.Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}
