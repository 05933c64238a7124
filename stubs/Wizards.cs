// Stand-in for the CyveTor client's timeline wizards (Oblatix.CyveTor.Client.Views and friends):
// the wizard page base class and its state, commands, help topics, translations, the base class of
// views (built, never shown here) and the timeline factory that the wizards create timelines with.
using System;
using System.ComponentModel;
using System.Windows.Input;
using Oblatix.CyveTor.Client.Main.Views;
using Oblatix.CyveTor.Plugins.Timelines;

namespace Oblatix.CyveTor.Client.Views
{
    public enum WebTopicId
    {
        None,
        HelpAddGoogleTimeline,
        HelpAddCustomWebTimeline,
        HelpAddExchangeTimeline,
        HelpAddOutlookTimeline,
        HelpAddCyveTorDatabaseTimeline
    }

    /// <summary>What a timeline wizard works on: the edited timeline (null when adding) and where the finished timeline goes.</summary>
    public class TimelineEditorWizardState
    {
        public TimelineEditorWizardState(Timeline editedTimeline, Action<Timeline> addTimeline, Action<Timeline> updateTimeline)
        {
            EditedTimeline = editedTimeline;
            AddTimeline = addTimeline;
            UpdateTimeline = updateTimeline;
        }

        public Timeline EditedTimeline { get; private set; }
        public Action<Timeline> AddTimeline { get; private set; }
        public Action<Timeline> UpdateTimeline { get; private set; }
    }

    /// <summary>A page of a wizard window: the view model behind its view.</summary>
    public abstract class WizardModel<TState> : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler NavigationUpdated;
        public event Action<MessageButtons> CloseRequested;

        public string Name { get; set; }
        public WebTopicId HelpTopic { get; set; }
        public TState State { get; set; }
        public bool IsRefreshing { get; set; }
        public bool ShowCancelButton { get; set; }
        public object WindowHost { get; set; }

        public abstract bool IsLastPage { get; }

        public abstract bool CanMoveToNextPage();

        public abstract WizardModel<TState> GetNextPage();

        /// <summary>The page is shown: the window updates its navigation buttons.</summary>
        public virtual void OnViewLoaded(bool isReloaded)
        {
            OnUpdateNavigation();
        }

        protected virtual void OnCancel()
        {
            OnCloseRequested(MessageButtons.Cancel);
        }

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        protected void OnUpdateNavigation()
        {
            var handler = NavigationUpdated;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        protected void OnCloseRequested(MessageButtons result)
        {
            var handler = CloseRequested;
            if (handler != null)
            {
                handler(result);
            }
        }
    }
}

namespace Oblatix.CyveTor.Client.Main.Views
{
    public class ViewControl : System.Windows.Controls.UserControl
    {
    }

    public enum MessageButtons
    {
        Ok,
        Cancel
    }

    public static class ViewHelper
    {
        /// <summary>Shows the error in a message box over the window; here there is no window, and the example host prints the error.</summary>
        public static void ShowError(object windowHost, Exception error)
        {
        }
    }
}

namespace Oblatix.CyveTor.Common
{
    public static class WebTopics
    {
        public const Client.Views.WebTopicId HelpAddGoogleTimeline = Client.Views.WebTopicId.HelpAddGoogleTimeline;
        public const Client.Views.WebTopicId HelpAddCustomWebTimeline = Client.Views.WebTopicId.HelpAddCustomWebTimeline;
        public const Client.Views.WebTopicId HelpAddExchangeTimeline = Client.Views.WebTopicId.HelpAddExchangeTimeline;
        public const Client.Views.WebTopicId HelpAddOutlookTimeline = Client.Views.WebTopicId.HelpAddOutlookTimeline;
        public const Client.Views.WebTopicId HelpAddCyveTorDatabaseTimeline = Client.Views.WebTopicId.HelpAddCyveTorDatabaseTimeline;
    }
}

namespace Oblatix.CyveTor.Common.Core
{
    public interface ITimelineFactory
    {
        Timeline Create(string timelineTypeName, string genericTimelineTypeName);
    }

    /// <summary>A command of a view model that a button runs.</summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;
        private bool _canExecute;

        public DelegateCommand(Action execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute
        {
            get { return _canExecute; }
            set
            {
                _canExecute = value;
                var handler = CanExecuteChanged;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            }
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute;
        }

        public void Execute(object parameter)
        {
            _execute();
        }
    }
}

namespace Oblatix.CyveTor.Common.Localization
{
    /// <summary>The client's texts; the stand-in has none, so a text is its key.</summary>
    public class Translation
    {
        private static readonly Translation CurrentTranslation = new Translation();

        public static Translation Current
        {
            get { return CurrentTranslation; }
        }

        public string this[string key]
        {
            get { return key; }
        }
    }
}

// Namespaces of the client's controls, wizards and date-range views that the Outlook wizard's view
// imports without using anything from them.
namespace Oblatix.CyveTor.Client.Controls
{
    internal class NamespacePlaceholder
    {
    }
}

namespace Oblatix.CyveTor.Client.Timelines.Wizards
{
    internal class NamespacePlaceholder
    {
    }
}

namespace Oblatix.CyveTor.Client.Views.DateRanges.DateRangesView
{
    internal class NamespacePlaceholder
    {
    }
}
