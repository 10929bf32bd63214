/*
 * Shows a warning that the Registers window has no register groups selected when a query started
 * by MarkActivity is not ended by ClearPending within about a second. A one-second WinForms timer
 * checks the pending query on each tick, and it exists only while the warning setting is on. Once
 * the warning is shown, the timer stops, so each instance warns at most once.
 */
using System;
using System.Windows.Forms;

namespace VisualGDB
{
    public partial class GDBDebugEngine
    {
        public class RegisterGroupsWarning : IDisposable
        {
            /// <summary>
            /// Time of the latest MarkActivity, which each tick compares with DateTime.Now.
            /// </summary>
            DateTime lastQueryTime;
            bool queryIsActive;
            Timer timer;
            /// <summary>
            /// Used both as the timer period and as the age threshold, in milliseconds.
            /// </summary>
            const int interval = 1000;

            /// <summary>
            /// Has the EventHandler signature, so it can be attached directly to an event.
            /// </summary>
            public void ClearPending(object sender, EventArgs e)
            {
                queryIsActive = false;
            }

            public void MarkActivity()
            {
                this.lastQueryTime = DateTime.Now;
                this.queryIsActive = true;
            }

            public RegisterGroupsWarning()
            {
                // With the setting off, no timer exists, so OnTimerTick never runs and Dispose has
                // nothing to stop.
                if (AppHost.ActionRunner.Settings.Common.Debug.ShowNoRegisterGroupsWarning)
                {
                    this.timer = new Timer();
                    this.timer.Interval = RegisterGroupsWarning.interval;
                    this.timer.Tick += new EventHandler(OnTimerTick);
                    this.timer.Start();
                }
            }

            private void OnTimerTick(object sender, EventArgs e)
            {
                if (!queryIsActive)
                    return;

                // The comparison is strictly greater than 1000 ms, so a query must still be
                // pending at a tick more than a second after MarkActivity.
                if ((DateTime.Now - lastQueryTime).TotalMilliseconds > interval)
                {
                    // For IdeVersion values 8 and 9, the hint is shown only when the Registers tool
                    // window is actually visible.
                    if (AppHost.ActionRunner.IdeVersion == 8 || AppHost.ActionRunner.IdeVersion == 9)
                    {
                        //Do not show this warning if the Registers window is not open
                        if (!(VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.IsToolWindowVisible("{CA4B8FF5-BFC7-11D2-9929-00C04F68FDAF}") ?? false))
                        {
                            // Clearing the flag stops further checks until the next MarkActivity,
                            // instead of testing the window again on every tick.
                            queryIsActive = false;
                            return;
                        }
                    }

                    // The timer is stopped before the message is shown, so it appears at most
                    // once. The setting is passed by ref so that the message call can change it.
                    timer?.Stop();
                    ErrorReporter.ShowMessage("Warning: it looks like you have a Registers window open with no register groups selected. Please right-click in the Registers window and enable the groups you want to see.", ref AppHost.ActionRunner.Settings.Common.Debug.ShowNoRegisterGroupsWarning);
                }
            }

            public void Dispose()
            {
                if (timer != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    timer = null;
                }
            }
        }

    }
}
