/*
 * Base for .NET Remoting objects whose lease starts at one hour. Each call renews it to at least
 * one hour remaining, and the lease waits up to one hour for sponsors to answer.
 */
using Microsoft.VisualStudio.Shell.Interop;
using System;
using System.Runtime.Remoting;
using VisualGDB;
using System.Collections.Concurrent;
using System.Windows.Controls.Primitives;

public class RemoteObjectWithLease : MarshalByRefObject
{
    public override object InitializeLifetimeService()
    {
        var lease = (System.Runtime.Remoting.Lifetime.ILease)base.InitializeLifetimeService();
        lease.InitialLeaseTime = TimeSpan.FromHours(1);
        lease.RenewOnCallTime = TimeSpan.FromHours(1);
        lease.SponsorshipTimeout = TimeSpan.FromHours(1);

        return lease;
    }
}
