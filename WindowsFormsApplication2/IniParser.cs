/*
 * Reads an ini file once into a flat dictionary keyed by section and key joined with a newline and
 * compared without regard to case, so GetSetting is a single lookup that gives "" when the pair is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WindowsFormsApplication2
{
    /// <summary>
    /// Czyta plik ini; nazwy sekcji i kluczy porównuje bez względu na wielkość liter, jak Windows.
    /// </summary>
    public class IniParser
    {
        /// <summary>
        /// A key looks like "ConfigJSTPlus\nPathMain". No line read from the file can hold a
        /// newline, so two different section/key pairs never share a key.
        /// </summary>
        private Dictionary<string, string> ustawienia = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IniParser(string path)
        {
            // Settings that come before the first [section] header are stored under the section
            // "".
            string sekcja = "";
            foreach (string wiersz in File.ReadAllLines(path))
            {
                string s = wiersz.Trim();
                // The header test runs before the ";" test. A setting needs at least one character
                // before its first '=', and any later '=' stays in the value, so "a=b=c" stores a
                // as "b=c". A repeated key keeps its last value.
                if (s.StartsWith("[") && s.EndsWith("]"))
                    sekcja = s.Substring(1, s.Length - 2).Trim();
                else if (s.IndexOf('=') > 0 && !s.StartsWith(";"))
                    ustawienia[sekcja + "\n" + s.Substring(0, s.IndexOf('=')).Trim()] = s.Substring(s.IndexOf('=') + 1).Trim();
            }
        }

        public string GetSetting(string section, string key)
        {
            string value;
            return ustawienia.TryGetValue(section + "\n" + key, out value) ? value : "";
        }
    }
}
