using System;
using System.Text;

namespace Obrabex.SystemTray.Com {
    /// <summary>
    /// Access-period restrictions exchanged with COM clients as text. TryParse reads the
    /// three-field format that ToString writes.
    /// </summary>
    internal class PackageRestrictions {
        /// <summary>
        /// Gets or sets the date the package access will expire
        /// </summary>
        public DateTime? NotAfter { get; set; }

        /// <summary>
        /// Gets or sets the date the package access will open
        /// </summary>
        public DateTime? NotBefore { get; set; }

        /// <summary>
        /// Gets or sets whether the recipient should connect in secure mode.
        /// </summary>
        public bool SecureAccessMode { get; set; }

        /// <summary>
        /// Returns string representation of this object as &amp; delimited string of NotAfter, NotBefore, SecureAccessMode
        /// Each value is in the format of a DateTime.ToString("O")
        /// Format is "NotAfter&amp;NotBefore&amp;SecureAccessMode"
        /// </summary>
        /// <returns>String representation of this object</returns>
        public override string ToString() {
            // Unset dates are written as "null", and the bool is written as True or False. For
            // example, no dates and secure mode off gives "null&null&False".
            return String.Format("{0}&{1}&{2}", NotAfter.HasValue ? NotAfter.Value.ToString("O") : "null", NotBefore.HasValue ? NotBefore.Value.ToString("O") : "null", SecureAccessMode);
        }
 

        /// <summary>
        /// As ToString but uses xheader format
        /// </summary>
        /// <returns></returns>
        public string ToXHeader() {
            var sb = new StringBuilder();

            if (NotBefore != null) {
                // The "r" format always labels the time GMT, so the value is converted to UTC
                // first. Without that conversion, local time would be labelled as GMT.
                sb.AppendFormat("notbefore=\"{0}\"", NotBefore.Value.ToUniversalTime().ToString("r"));
            }

            if (NotAfter != null) {
                // The separator appears only between pairs. A lone notafter has no leading "; ",
                // and no dates gives an empty string.
                if (sb.Length > 0) {
                    sb.Append("; ");
                }
                sb.AppendFormat("notafter=\"{0}\"", NotAfter.Value.ToUniversalTime().ToString("r"));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parses the specified value into a PackageRestrictions object
        /// </summary>
        /// <param name="value">representation of access restrictions</param>
        /// <returns>PackageRestrictions object if parsing OK</returns>
        /// <exception cref="System.InvalidOperationException">Restrictions could not be parsed</exception>
        public static PackageRestrictions Parse(string value) {
            PackageRestrictions restrictions;
            if (TryParse(value, out restrictions)) {
                return restrictions;
            }


            throw new InvalidOperationException("Failed to parse PackageRestrictions");
        }

        /// <summary>
        /// Try and parse the value into PackageRestrictions
        /// </summary>
        /// <param name="value">Restrictions to parse</param>
        /// <param name="restrictions">Instance of the parser restrictions, this will be empty if parsing fails</param>
        /// <returns>True if parsing passes, otherwise false</returns>
        public static bool TryParse(string value, out PackageRestrictions restrictions) {
            // Assigned before any check, so callers get a non-null instance even when false is
            // returned.
            restrictions = new PackageRestrictions();
            if (string.IsNullOrEmpty(value)) {
                return false;
            }

            // Format NotAfter&NotBefore&SecureAccessMode
            string[] parts = value.Split(new[] { '&' });
            // There must be exactly three fields; a missing or extra '&' fails the whole parse.
            if (parts.Length != 3) {
                return false;
            }

            DateTime notAfter;
            if (string.Equals(parts[0], "null", StringComparison.OrdinalIgnoreCase)) {
                restrictions.NotAfter = null;
            } else {
                // An unreadable date fails the parse, but "null" in any letter case means the date
                // is not set.
                if (!DateTime.TryParse(parts[0], out notAfter)) {
                    return false;
                }

                restrictions.NotAfter = notAfter;
            }

            DateTime notBefore;
            if (string.Equals(parts[1], "null", StringComparison.OrdinalIgnoreCase)) {
                restrictions.NotBefore = null;
            } else {
                if (!DateTime.TryParse(parts[1], out notBefore)) {
                    return false;
                }

                restrictions.NotBefore = notBefore;
            }

            bool secureMode;
            // An unreadable third field leaves SecureAccessMode false and does not fail the parse.
            if (bool.TryParse(parts[2], out secureMode)) {
                restrictions.SecureAccessMode = secureMode;
            }

            return true;
        }
    }
}
