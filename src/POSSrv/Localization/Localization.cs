/*
 * Implements IStringLocalizer by reading string values from files named
 * Localization.POSSrv.<lang>.json in a Localization folder under the application base directory.
 * The constructor scans that folder once to list the available language tags. setLang can switch
 * the current language only to a tag in that list. Every indexer lookup reopens the current
 * language's file and scans it token by token. When the language is not listed, the file is absent
 * or the key is missing, the indexers return the key itself with ResourceNotFound set.
 */
using Microsoft.Extensions.Localization;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace POSSrv.Localization
{
    public class Localization : IStringLocalizer
    {
        #region Factory Settings
        private readonly JsonSerializer _serializer = new JsonSerializer();
        /// <summary>
        /// Current language tag; lookups return null unless Initialize found a file for this tag.
        /// </summary>
        private string lang = "uk-UA";
        /// <summary>
        /// Language tags found by Initialize, taken from the file names without prefix and
        /// extension.
        /// </summary>
        private ArrayList languages = new ArrayList();
        #endregion
        public Localization()
        {
            // Initialize lang
            Initialize();
        }

        /// <summary>
        /// Ignores the culture and returns the same instance; the language changes only through
        /// setLang.
        /// </summary>
        public IStringLocalizer WithCulture(CultureInfo culture)
        {
            return this;
        }

        /// <summary>
        /// If the lookup yields null, the key doubles as the value and ResourceNotFound is true, so
        /// callers still get displayable text.
        /// </summary>
        public LocalizedString this[string name]
        {
            get
            {
                string value = GetString(name);
                return new LocalizedString(name, value ?? name, resourceNotFound: value == null);
            }
        }

        /// <summary>
        /// The caller's value is used only when the key is missing; the new LocalizedString reports
        /// ResourceNotFound as false.
        /// </summary>
        public LocalizedString this[string name, string value]
        {
            get
            {
                var localizedValue = this[name];
                return localizedValue.ResourceNotFound ? new LocalizedString(name, value) : localizedValue;
            }
        }

        /// <summary>
        /// A found value is passed through string.Format, e.g. "Total {0}" with 5 gives "Total 5";
        /// a missing key returns the unformatted not-found result.
        /// </summary>
        public LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                var localizedValue = this[name];
                return !localizedValue.ResourceNotFound ? new LocalizedString(name, string.Format(localizedValue.Value, arguments)) : localizedValue;
            }
        }

        /// <summary>
        /// A lazy iterator: the file opens only when enumeration begins, and includeParentCultures
        /// is ignored. If the language is unlisted it yields nothing, but there is no existence
        /// check before opening.
        /// </summary>
        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        {
            if (string.IsNullOrWhiteSpace(lang) || (!getLanguages().Contains(lang))) yield break;
            string filePath = AppDomain.CurrentDomain.BaseDirectory + "\\Localization\\Localization.POSSrv." + lang + ".json";
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader sReader = new StreamReader(fs))
            using (JsonTextReader reader = new JsonTextReader(sReader))
            {
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.PropertyName) continue;
                    var key = (string)reader.Value;
                    // Moves from the property name to its value token so the serializer reads that
                    // value as a string.
                    reader.Read();
                    var value = _serializer.Deserialize<string>(reader);
                    yield return new LocalizedString(key, value);
                }
            }
            yield break;
        }

        /// <summary>
        /// Returns null for an unlisted language or a missing file, and the indexer then falls back
        /// to the key.
        /// </summary>
        private string GetString(string key)
        {
            if (string.IsNullOrWhiteSpace(lang) || (!getLanguages().Contains(lang))) return null;
            string currentLang = "locale_" + lang + "_" + key;
            string json_path = AppDomain.CurrentDomain.BaseDirectory + "\\Localization\\Localization.POSSrv." + lang + ".json";
            if (File.Exists(Path.GetFullPath(json_path)))
            {
                string str = GetValueFromJSON(key, Path.GetFullPath(json_path));
                return str;
            }
            return null;
        }
        /// <summary>
        /// Scans every token in order and returns the first property whose name matches exactly,
        /// case-sensitively, at any nesting depth. Returns null if either argument is blank or no
        /// property matches.
        /// </summary>
        private string GetValueFromJSON(string propertyName, string fname)
        {
            if (string.IsNullOrWhiteSpace(propertyName) || string.IsNullOrWhiteSpace(fname)) return null;
            using (FileStream fs = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (StreamReader sReader = new StreamReader(fs))
            using (JsonTextReader reader = new JsonTextReader(sReader))
            {
                while (reader.Read())
                {
                    if (reader.TokenType != JsonToken.PropertyName) continue;
                    if ((string)reader.Value != propertyName) continue;
                    reader.Read();
                    return _serializer.Deserialize<string>(reader);
                }
                return null;
            }
        }
        /// <summary>
        /// Rebuilds the language list from the folder entries. Any error, such as a missing folder,
        /// is swallowed, leaving the list empty so every lookup returns null.
        /// </summary>
        private void Initialize()
        {
            languages.Clear();
            try
            {
                String[] files = Directory.GetFileSystemEntries(AppDomain.CurrentDomain.BaseDirectory + "\\Localization");
                foreach (string file in files)
                {
                    Regex myRegex = new Regex(@"Localization.POSSrv.[a-zA-Z-]*.json");
                    bool regExp = myRegex.IsMatch(file);
                    if (regExp)
                    {
                        // For Localization.POSSrv.en-US.json, removing the prefix from the
                        // extensionless name leaves en-US.
                        var filename = Path.GetFileNameWithoutExtension(file);
                        var lang = filename.Replace("Localization.POSSrv.", String.Empty);
                        languages.Add(lang);
                    }
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the field's own list, so changes by the caller affect the tags this instance
        /// accepts.
        /// </summary>
        public ArrayList getLanguages()
        {
            return languages;
        }
        /// <summary>
        /// Accepts only a tag already in the list, matched exactly; otherwise it returns false and
        /// keeps the current language.
        /// </summary>
        public bool setLang(string _lang)
        {
            bool result = false;
            if (string.IsNullOrWhiteSpace(_lang) || (!getLanguages().Contains(_lang))) return result;
            lang = _lang;
            string json_path = "Localization.POSSrv." + lang + ".json";
            return true;
        }
        /// <summary>
        /// Returns defaultValue without any lookup.
        /// </summary>
        public string getText(string key, string defaultValue)
        {
            string text = defaultValue;
            return text;
        }
    }
}
