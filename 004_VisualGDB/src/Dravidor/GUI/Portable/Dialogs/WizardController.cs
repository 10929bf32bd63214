/*
 * Runs a multi-page wizard. It keeps an ordered array of page controllers, of which one is active,
 * and shows only the active page's control. Moving forward prepares and commits each enabled page
 * up to the target and stops at the first page whose inputs are invalid. Moving back only
 * re-prepares the target. Page events trigger navigation and a recomputation of the Prev, Next and
 * Finish buttons, which also reflects errors on later pages. RunOrThrow and TryRun show the wizard
 * in a modal WizardWindow; finishing commits every enabled page and raises WizardFinishing.
 */
using Dravidor.GUI.Portable.Services;
using MeldeTia.Tools;
using System;
using System.Windows;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Dialogs
{
    public class WizardController : ObservableBase
    {
        internal readonly PortableGUIService Service;
        internal readonly int Width;
        internal readonly int Height;
        bool _ShowBanner = true;

        public ImageSource LargeImage { get; }
        public bool ShowBanner { get => _ShowBanner; set { _ShowBanner = value; OnPropertyChanged(nameof(ShowBanner)); } }

        public string Title { get; }

        string _ErrorMessage;

        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; OnPropertyChanged(nameof(ErrorMessage)); }
        }

        /// <summary>
        /// Null while the index is -1, before the first page is activated, or out of range.
        /// </summary>
        public WizardPageController SelectedPage { get { if (_SelectedPageIndex < 0 || _SelectedPageIndex >= Pages.Length) return null; return Pages[_SelectedPageIndex]; } }
        public int SelectedPageIndex
        {
            get { return _SelectedPageIndex; }
            // Each index change also recomputes the buttons, so the buttons always follow the
            // selected page.
            set { _SelectedPageIndex = value; OnPropertyChanged(nameof(SelectedPageIndex)); OnPropertyChanged(nameof(SelectedPage)); UpdateWizardButtonsAndPageList(); }
        }

        bool _PrevEnabled;

        public bool PrevEnabled
        {
            get { return _PrevEnabled; }
            set { _PrevEnabled = value; OnPropertyChanged(nameof(PrevEnabled)); }
        }

        bool _NextEnabled;

        public bool NextEnabled
        {
            get { return _NextEnabled; }
            set { _NextEnabled = value; OnPropertyChanged(nameof(NextEnabled)); OnPropertyChanged(nameof(FinishIsDefault)); }
        }


        /// <summary>
        /// True only when Finish is allowed and Next isn't, that is, on the last enabled page. Both
        /// setters raise it because it depends on both.
        /// </summary>
        public bool FinishIsDefault => FinishEnabled && !NextEnabled;

        bool _FinishEnabled;
        public bool FinishEnabled
        {
            get { return _FinishEnabled; }
            set { _FinishEnabled = value; OnPropertyChanged(nameof(FinishEnabled)); OnPropertyChanged(nameof(FinishIsDefault)); }
        }

        public bool CancelEnabled => true;

        /// <summary>
        /// Returns the page passed in when no later page is enabled, which callers compare against
        /// to detect the last enabled page. For example, with enabled flags [T,F,T], from 0 it
        /// returns 2, and from 2 it returns 2.
        /// </summary>
        int GetNextEnabledPage(int page)
        {
            for (int i = page + 1; i < Pages.Length; i++)
                if (Pages[i].PageEnabled)
                    return i;
            return page;
        }

        int GetPrevEnabledPage(int page)
        {
            for (int i = page - 1; i >= 0; i--)
                if (Pages[i].PageEnabled)
                    return i;
            return page;
        }

        public event EventHandler WizardFinishing;
        public event EventHandler UpdatePageVisibility;
        public WizardPageController[] Pages { get; }

        int _SelectedPageIndex = -1;
        public WizardController(string wizardName, WizardPageController[] pages, PortableGUIService service, int width, int height)
        {
            Title = wizardName;
            // Null pages are removed before indices are assigned, so each AssignedIndex equals the
            // page's position in Pages.
            pages = pages.WhereNotNullArray();
            this.Pages = pages;
            Service = service;
            Width = width;
            Height = height;
            if (service.WizardLogoURL != null)
                LargeImage = new System.Windows.Media.Imaging.BitmapImage(new Uri(service.WizardLogoURL));

            for (int i = 0; i < pages.Length; i++)
            {
                var page = pages[i];
                page.AssignedIndex = i;
                // Every page gets the WizardLoading preparation up front, before any page is
                // shown.
                page.PreparePage(PageActivationMode.WizardLoading);
                page.InputsValidChanged += page_InputsValidChanged;
                page.PageEnabledChanged += p => UpdateWizardButtonsAndPageList();
                page.OnNextOrFinishRequested += page_OnNextOrFinishRequested;
                page.PageVisibilityChanged += RaiseUpdatePageVisibilityEvent;

                // All page controls start collapsed; DisplayPageAndSetAsActive makes the chosen
                // one visible.
                page.Control.Visibility = Visibility.Collapsed;
            }

            // While no page is active, TryActivatePage(0) takes its first branch: page 0 is
            // prepared normally and nothing is committed.
            TryActivatePage(0);
        }

        public void RaiseUpdatePageVisibilityEvent() => UpdatePageVisibility?.Invoke(this, EventArgs.Empty);

        void page_InputsValidChanged(WizardPageController sender)
        {
            // Validity changes from pages other than the active one are ignored here; those pages
            // are checked again during navigation.
            if (_ActivePageIndex == -1 || sender != Pages[_ActivePageIndex])
                return;
            
            UpdateWizardButtonsAndPageList();
        }

        internal void ChangePage(bool next)
        {
            // When no enabled page exists in that direction, the current index is passed.
            // TryActivatePage then treats it as a back step and prepares the current page again
            // with PageShownThroughBackStep.
            TryActivatePage(next ? GetNextEnabledPage(SelectedPageIndex) : GetPrevEnabledPage(SelectedPageIndex));
        }

        /// <summary>
        /// Three cases: first activation prepares the target directly; moving to the same or an
        /// earlier page prepares only the target as a back step; moving forward goes through
        /// TryPrepareAndCommitPagesUntil, which may stop on an earlier page.
        /// </summary>
        public void TryActivatePage(int pageIndex)
        {
            if (pageIndex < 0 || pageIndex >= Pages.Length)
                return;

            if (_ActivePageIndex == -1)
                Pages[pageIndex].PreparePage(PageActivationMode.PageShownNormally);

            else if (pageIndex <= _ActivePageIndex)
            {
                try
                {
                    // Errors while preparing a back step are reported, but the page is still
                    // shown.
                    Pages[pageIndex].PreparePage(PageActivationMode.PageShownThroughBackStep);
                }
                catch (Exception ex)
                {
                    Service.ReportException(ex);
                }
            }
            else if (!TryPrepareAndCommitPagesUntil(ref pageIndex))
                return;

            DisplayPageAndSetAsActive(pageIndex);
            SelectedPage?.FocusMainControl();
        }

        /// <summary>
        /// Walks from the active page to the target. Each enabled page before the target is
        /// prepared (the active one already is), must pass CanGoPastThisPage, and is committed with
        /// NextPageSelected; the target is only prepared. If a page blocks or throws, it is shown
        /// and false is returned. pageIndex is passed by ref so the caller displays the page
        /// actually reached.
        /// </summary>
        private bool TryPrepareAndCommitPagesUntil(ref int pageIndex)
        {
            for (int i = _ActivePageIndex; i <= pageIndex; i++)
            {
                // A disabled target moves one page further. For example, with four pages, active 0
                // and target 2 disabled, the target becomes 3 and the loop goes on to prepare page
                // 3.
                if (i == pageIndex && pageIndex < Pages.Length - 1 && !Pages[pageIndex].PageEnabled)
                {
                    pageIndex = pageIndex + 1;
                }
                else if (i >= Pages.Length || !Pages[i].PageEnabled)
                {
                    continue;
                }
                else
                {
                    try
                    {
                        if (i != _ActivePageIndex)
                            Pages[i].PreparePage(PageActivationMode.PageShownNormally);
                        if (i != pageIndex)
                        {

                            if (!Pages[i].CanGoPastThisPage)
                            {
                                DisplayPageAndSetAsActive(i);
                                return false;
                            }
                            Pages[i].CommitPage(PageCommitMode.NextPageSelected);
                        }
                    }
                    catch (Exception ex)
                    {
                        DisplayPageAndSetAsActive(i);
                        Service.ReportException(ex);
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Swaps visibility and IsActive from the old page to the new one. The buttons are
        /// recomputed even when the index doesn't change, for example when the blocking page is
        /// already the current one.
        /// </summary>
        void DisplayPageAndSetAsActive(int checkedPageIndex)
        {
            if (SelectedPageIndex != checkedPageIndex)
            {
                var prevPage = SelectedPage;
                SelectedPageIndex = checkedPageIndex;

                if (prevPage != null)
                {
                    prevPage.Control.Visibility = Visibility.Collapsed;
                    prevPage.IsActive = false;
                }
                if (SelectedPage != null)
                {
                    SelectedPage.Control.Visibility = Visibility.Visible;
                    SelectedPage.IsActive = true;
                }
            }
            UpdateWizardButtonsAndPageList();
        }

        void page_OnNextOrFinishRequested()
        {
            // A page asking to advance is ignored while the active page has an error. On the last
            // enabled page the request finishes the wizard; otherwise it moves to the next enabled
            // page.
            if (_ActivePageIndex == -1 || !Pages[_ActivePageIndex].CanGoPastThisPage)
                return;

            var nextPage = GetNextEnabledPage(_ActivePageIndex);
            if (nextPage == _ActivePageIndex)
                TryCompleteWizard();
            else
                TryActivatePage(nextPage);
        }

        public bool TryCompleteWizard()
        {
            try
            {
                // Pages.Length as the target makes no page the target, so every enabled page from
                // the active one to the end is checked and committed. For example, with three
                // pages and active page 1, pages 1 and 2 are committed with NextPageSelected.
                int lastPage = Pages.Length;
                if (!TryPrepareAndCommitPagesUntil(ref lastPage))
                    return false;

                // Second pass: every enabled page from the first is committed with
                // WizardCompleting. A failure shows that page, reports the error and stops before
                // WizardFinishing.
                for (int i = 0; i < Pages.Length; i++)
                {
                    try
                    {
                        if (Pages[i].PageEnabled)
                            Pages[i].CommitPage(PageCommitMode.WizardCompleting);
                    }
                    catch (Exception ex)
                    {
                        DisplayPageAndSetAsActive(i);
                        Service.ReportException(ex);
                        return false;
                    }
                }
                WizardFinishing?.Invoke(this, EventArgs.Empty);
                return true;
            }
            catch (Exception ex)
            {
                // An OperationCanceledException aborts completion without an error report.
                if (!(ex is OperationCanceledException))
                {
                    Service.ReportException(ex);
                }
                return false;
            }
        }

        /// <summary>
        /// The active page is always the selected page; this alias only names that role in the
        /// navigation code.
        /// </summary>
        int _ActivePageIndex => SelectedPageIndex;

        void UpdateWizardButtonsAndPageList()
        {
            // The current page is first or last among the enabled pages when no enabled page
            // exists before or after it.
            bool firstEnabledPage = GetPrevEnabledPage(SelectedPageIndex) == SelectedPageIndex;
            bool lastEnabledPage = GetNextEnabledPage(SelectedPageIndex) == SelectedPageIndex;

            ErrorMessage = SelectedPage?.CurrentErrorMessage;
            bool hasErrors = ErrorMessage != null;
            bool hasDuplicatePages = false;

            // Only when the current page is valid does it look for a later enabled page that
            // reports an error. Finding one keeps Finish disabled while Next stays enabled, so the
            // user has to pass through that page.
            if (!hasErrors)
            {
                for (int i = _ActivePageIndex + 1; i < Pages.Length; i++)
                {
                    if (Pages[i].PageEnabled && !Pages[i].CanGoPastThisPage)
                    {
                        hasDuplicatePages = true;
                        break;
                    }
                }
            }

            bool hasWarnings = hasErrors || hasDuplicatePages;

            // A page can opt out of that check; Finish still needs the current page to have no
            // error.
            if (SelectedPage?.AlwaysShowFinishButton() == true)
                hasWarnings = false;

            PrevEnabled = !firstEnabledPage;
            // Both flags are set to false first, so each setter runs twice and raises its
            // notifications before the final values are set.
            NextEnabled = FinishEnabled = false;

            NextEnabled = !lastEnabledPage && !hasErrors;
            FinishEnabled = !hasErrors && !hasWarnings;
        }

        /// <summary>
        /// Any dialog result other than true, including closing the window, turns into
        /// OperationCanceledException.
        /// </summary>
        public void RunOrThrow()
        {
            var window = new WizardWindow(this);

            Service.ShowModalWindowSync(window);
            if (window.DialogResult != true)
                throw new OperationCanceledException();
        }

        public bool? TryRun()
        {
            var window = new WizardWindow(this);
            // Returns the dialog result as it is, leaving the handling of cancellation to the
            // caller.
            return Service.ShowModalWindowSync(window);
        }
    }
}
