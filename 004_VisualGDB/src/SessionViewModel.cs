/*
 * Exposes one chat session to a view by relaying selected change notifications from the session
 * and its request context as its own property changes. Handlers are attached only while the model
 * is presented and a session is set. The Session and IsPresented setters both keep that rule, so
 * changing either one attaches or drops the handlers on the current session.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

public class SessionViewModel : ObservableBase, IScopeSessionView, IPopupHost
{
    /// <summary>
    /// While false, no handlers are attached to the session or its request context.
    /// </summary>
    bool isPresented = false;
    readonly AIEngine host;
    AIChatView session;
    readonly string sessionKey;

    public SessionViewModel(AIEngine host, AIChatView session, string sessionKey)
    {
        this.host = host;
        this.session = session;
        this.sessionKey = sessionKey;
    }

    public AIChatView Session
    {
        get { return session; }
        set
        {
            if (value == session)
                return;

            // The old session's handlers are removed whenever it exists, even if it was never
            // presented; removing a handler that was never added does nothing for C# events.
            if (session != null)
            {
                this.session.RequestContext.PropertyChanged -= OnRequestContextPropertyChanged;
                this.session.PropertyChanged -= OnSessionPropertyChanged;
            }

            session = value;

            // This matches the IsPresented setter, so each pair of handlers is added at most once
            // per session. If a session is set while not presented, it is subscribed later when
            // IsPresented becomes true.
            if (session != null && isPresented)
            {
                session.RequestContext.PropertyChanged += OnRequestContextPropertyChanged;
                session.PropertyChanged += OnSessionPropertyChanged;
            }

            // The derived properties are announced again because they read through Session.
            OnPropertyChanged("SessionModel");
            OnPropertyChanged("Configurator");
            OnPropertyChanged("ScopeAnalysisStatus");
        }
    }

    void OnSessionPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "ScopeAnalysisStatus")
            OnPropertyChanged("ScopeAnalysisStatus");
    }

    public bool ShowPopupAutomatically
    {
        // The getter and setter go through different members of host, and the setter raises its
        // own notification.
        get { return host.t2.a.g_2.ShowScopePopupWhenStartingSession; }
        set
        {
            host.t2.a.a_2_2().ShowScopePopupWhenStartingSession = value;
            OnPropertyChanged("ShowPopupAutomatically");
        }
    }

    public StatusReport ScopeAnalysisStatus
    {
        // This getter and the two below return null when no session is set.
        get { return Session?.ScopeAnalysisStatus; }
    }

    public string TotalSizeText
    {
        get { return Session?.RequestContext.PromptMetrics.TotalSizeText; }
    }

    public IQuotingMode Configurator
    {
        get { return Session?.RequestContext.g1; }
    }

    public string SessionKey
    {
        get { return sessionKey; }
    }

    public bool IsPresented
    {
        get { return isPresented; }
        set
        {
            // This equality check stops a second assignment of true from adding the handlers
            // twice, and limits the notification to real changes.
            if (isPresented != value)
            {
                isPresented = value;
                if (session != null)
                {
                    if (isPresented)
                    {
                        session.RequestContext.PropertyChanged += OnRequestContextPropertyChanged;
                        session.PropertyChanged += OnSessionPropertyChanged;
                    }
                    else
                    {
                        session.RequestContext.PropertyChanged -= OnRequestContextPropertyChanged;
                        session.PropertyChanged -= OnSessionPropertyChanged;
                    }
                }
                OnPropertyChanged("IsPresented");
            }
        }
    }

    /// <summary>
    /// Maps request-context property names to the names this model exposes:
    /// PrimaryScopeConfigurator becomes Configurator, and PromptMetrics becomes TotalSizeText.
    /// </summary>
    void OnRequestContextPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == "PrimaryScopeConfigurator")
            OnPropertyChanged("Configurator");

        if (e.PropertyName == "PromptMetrics")
            OnPropertyChanged("TotalSizeText");
    }

    public event EventHandler Changed;

    public void Refresh()
    {
        // Does nothing when Session is null.
        Session?.v4();
    }

}
