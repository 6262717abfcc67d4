/*
 * Provides fixed identifiers for the add-in, including a case-insensitive check that a source
 * context equals the app name. It also maps an anchor window type to its name, title, merge GUID
 * and short merge title, with an empty string for any type other than Application.
 */
using System;

namespace MellaLor.Util {
    public static class ViewHelpers {
        #region Source Context
        #region Constants
        // define valid values for the source context
        private const string appname = "MellaLor";
        #endregion

        /// <summary>
        /// A null sourceContext throws, because Equals is called on it; a value that differs only
        /// in case, such as "mellalor", still passes.
        /// </summary>
        public static bool IsValidSourceContext(string sourceContext) {
            return sourceContext.Equals(appname, StringComparison.OrdinalIgnoreCase);
        }
        #endregion

        /// <summary>
        /// Application is the only member, so the default branches below are reached only by values
        /// cast from other integers.
        /// </summary>
        public enum eAnchorWindowType {
            Application,
        }

        public static string GetAppName(eAnchorWindowType type) {
            switch (type) {
                case eAnchorWindowType.Application:
                    return appname;
                default:
                    return "";
            }
        }

        public static string GetAppTitle(eAnchorWindowType type) {
            switch (type) {
                case eAnchorWindowType.Application:
                    return appname;
                default:
                    return "";
            }
        }

        public static string GetCustomMergeId(eAnchorWindowType type) {
            switch (type) {
                case eAnchorWindowType.Application:
                    return "{5AB81C1E-0E85-45DA-8869-83F7F3B43EE6}";
                default:
                    return "";
            }
        }

        public static string GetAppMergeTitle(eAnchorWindowType type) {
            switch (type) {
                case eAnchorWindowType.Application:
                    return "AVT";
                default:
                    return "";
            }
        }
    }
}
