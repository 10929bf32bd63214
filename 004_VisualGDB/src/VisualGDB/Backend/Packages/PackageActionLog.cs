/*
 * XML-serialized container for the package action log, holding actions in append order.
 */
using System.Collections.Generic;
using ZalmeZa.Commands;

namespace VisualGDB.Backend.Packages
{
    public class PackageActionLog
    {
        public List<TrackablePackageAction> Actions = new List<TrackablePackageAction>();
    }
}
