/*
 * Base class for one wizard page. It holds the page's control and title, the enabled and active
 * flags, and a cached validation message that WizardController reads to decide navigation and
 * button states. PreparePage and CommitPage are called by the controller at set points and turn
 * them into the ImportData, ConfigurePage and ExportData events. A derived page reports changes
 * through RaiseInputsValidChangedEvent, RequestNextOrFinish and RaiseUpdatePageVisibilityEvent,
 * which raise events the controller subscribes to.
 */
using MeldeTia.Tools;
using System;
using System.Windows;
using System.Windows.Threading;

namespace Dravidor.GUI.Portable.Dialogs
{
    public class WizardPageController : System.ComponentModel.INotifyPropertyChanged
    {
        public UIElement Control { get; }
        public string Title { get; }

        protected virtual UIElement CreateControl() => null;

        bool _PageEnabled = true;

        protected WizardPageController(UIElement control, string title)
        {
            Control = control;
            Title = title;
        }

        /// <summary>
        /// CreateControl is called from this base constructor, so an override runs before the
        /// derived class's constructor body.
        /// </summary>
        protected WizardPageController(string title)
        {
            Control = CreateControl();
            Title = title;
        }

        public override string ToString()
        {
            string name = Title;
            if (!PageEnabled)
                name += " [disabled]";
            if (IsActive)
                name += " [active]";
            return name;
        }

        /// <summary>
        /// WizardLoading raises ImportData and PageShownNormally raises ConfigurePage.
        /// PageShownThroughBackStep raises neither event, so going back doesn't reconfigure the
        /// page.
        /// </summary>
        public virtual void PreparePage(PageActivationMode activationMode)
        {
            if (activationMode == PageActivationMode.PageShownNormally)
                ConfigurePage?.Invoke(this);
            else if (activationMode == PageActivationMode.WizardLoading)
                ImportData?.Invoke(this);
        }

        /// <summary>
        /// Only WizardCompleting raises ExportData; NextPageSelected commits do nothing in the base
        /// class.
        /// </summary>
        public virtual void CommitPage(PageCommitMode commitMode)
        {
            if (ExportData != null && commitMode == PageCommitMode.WizardCompleting)
                ExportData(this);
        }

        protected virtual void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        public event Action<WizardPageController> PageEnabledChanged;
        public event Action OnNextOrFinishRequested;

        public bool PageEnabled
        {
            get
            {
                return _PageEnabled;
            }
            set
            {
                // Setting the same value raises nothing, so the controller does not recompute its
                // buttons for a change that didn't happen.
                if (_PageEnabled == value)
                    return;
                _PageEnabled = value;
                PageEnabledChanged?.Invoke(this);
                OnPropertyChanged(nameof(PageEnabled));
            }
        }

        protected void RequestNextOrFinish() => OnNextOrFinishRequested?.Invoke();

        bool _IsActive;
        public bool IsActive
        {
            get { return _IsActive; }
            set { _IsActive = value; OnPropertyChanged(nameof(IsActive)); }
        }

        string _CachedErrorMessage;
        bool _CachedErrorMessageValid;
        /// <summary>
        /// Null means the inputs are valid. The check runs once and its result is cached until
        /// RaiseInputsValidChangedEvent clears the cache. An exception from the check becomes the
        /// error message.
        /// </summary>
        public string CurrentErrorMessage
        {
            get
            {
                if (!_CachedErrorMessageValid)
                {
                    try
                    {
                        _CachedErrorMessage = CheckInputsAndReturnErrorIfAny();
                    }
                    catch (Exception ex)
                    {
                        _CachedErrorMessage = ex.Message;
                    }
                    _CachedErrorMessageValid = true;
                }
                return _CachedErrorMessage;
            }
        }

        public bool CanGoPastThisPage => CurrentErrorMessage == null;

        public delegate void PageDelegate(WizardPageController page);
        public event PageDelegate ConfigurePage;
        public virtual string CheckInputsAndReturnErrorIfAny() => null;
        public virtual bool AlwaysShowFinishButton() => false;
        public event PageDelegate ImportData;
        public event PageDelegate ExportData;
        public event Action<WizardPageController> InputsValidChanged;
        public event Action PageVisibilityChanged;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaiseInputsValidChangedEvent()
        {
			// The cache is cleared now and again inside the dispatched callback, so a read made in
			// between, which caches again, can't hand stale text to the handlers. Handlers run
			// later on the control's dispatcher, and their exceptions are swallowed.
			_CachedErrorMessageValid = false;
            Control.Dispatcher.BeginInvoke(new Action(() =>
            {
                _CachedErrorMessageValid = false;
                try
                {
                    InputsValidChanged?.Invoke(this);
                }
                catch
                {
                }
            }));
        }

        protected void RaiseUpdatePageVisibilityEvent() => PageVisibilityChanged?.Invoke();
        
        /// <summary>
        /// Set by WizardController to the page's position in its Pages array.
        /// </summary>
        internal int AssignedIndex;
        public event Action FocusMainControlRequested;
        public virtual void FocusMainControl() => FocusMainControlRequested?.Invoke();
    }
}
