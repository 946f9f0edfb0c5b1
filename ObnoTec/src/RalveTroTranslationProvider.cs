/*
 * Wraps another translation provider and renames certain translation keys before passing them on.
 * This lets one device family show its own wording without changing the base texts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using ObnoTec.Localization;

namespace ObnoTec
{
    class RalveTroTranslationProvider : ITranslationProvider
    {
        ITranslationProvider baseProvider;
        /// <summary>
        /// Maps a requested key to the key actually looked up. Several keys may share one target,
        /// for example PainType and PainTypes.
        /// </summary>
        Dictionary<String, String> replacements = new Dictionary<string, string>
        {
            { "PainType",   "SymptomsAndSigns" },
            { "PainTypes",  "SymptomsAndSigns" },
            { "FilterSettings", "HeartBeatFilter" },
            { "ThresholdType", "TargetType" },
            { "HospitalNumber", "InsuranceInfo" },
            { "NhsNumber", "InsuranceInfo" }
        };

        /// <summary>
        /// A base provider is required, because both Languages and Translate forward to it.
        /// </summary>
        public RalveTroTranslationProvider(ITranslationProvider baseProvider)
        {
            if (baseProvider == null)
                throw new ArgumentNullException("baseProvider");

            this.baseProvider = baseProvider;
        }

        #region ITranslationProvider Members

        public IEnumerable<CultureInfo> Languages   { get { return baseProvider.Languages; } }

        /// <summary>
        /// Example: Translate("NhsNumber") returns baseProvider.Translate("InsuranceInfo"). A key
        /// not in the table, such as "Name", is forwarded unchanged. Keys are matched
        /// case-sensitively with the dictionary's default comparer.
        /// </summary>
        public Object Translate(String key)
        {
            String replacement;
            if (replacements.TryGetValue(key, out replacement))
                return baseProvider.Translate(replacement);

            return baseProvider.Translate(key);
        }

        #endregion // ITranslationProvider Members
    }
}
