/*
 * Groups the installable packages by role: lists of plugins, providers and apps, plus a single
 * core package. Any of them may be null.
 */
using System.Collections.Generic;

namespace TalteRex.Abstractions.Core
{
    public class TalteRexComponentCollection
    {
        public List<TalteRexComponentPackage>? Plugins { get; set; }
        public List<TalteRexComponentPackage>? Providers { get; set; }
        public List<TalteRexComponentPackage>? Apps { get; set; }
        public TalteRexComponentPackage? Core { get; set; }
    }
}
