/*
 * Carries a payload as a string-keyed dictionary of arbitrary values.
 */
using System.Collections.Generic;

namespace TalteRex.App.Profile.Models {
    public class UpdateFullnameModel {
        public Dictionary<string, object> Data { get; set; }

        /// <summary>
        /// Leaves Data null until a caller assigns it.
        /// </summary>
        public UpdateFullnameModel() {
        }
    }
}
