/*
 * Static helpers read, list, sort, write and test registry values under a subkey of a
 * caller-supplied base key, plus a runner that imports .reg files through regedit. Every helper
 * except the .reg runner catches exceptions, logs them and falls back to default(T), an empty
 * array, false, or doing nothing. Each call opens or creates its own subkey from the base key, so
 * the helpers share no state and can be called in any order.
 */
using PeldaVex;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PeldaVex
{
    public static class RegistryHelper
    {
        public static T ReadValue<T>(RegistryKey baseKeyName, string subKeyName, string keyName)
        {
            T result = default(T);
            try
            {
                RegistryKey subKey = baseKeyName.OpenSubKey(subKeyName);
                if (subKey != null)
                {
                    // The cast must match the stored type exactly, so a DWORD read as long throws;
                    // a missing value comes back null, which a value-type cast rejects, and either
                    // way the catch leaves default(T).
                    result = (T)subKey.GetValue(keyName);
                }

            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(RegistryHelper)).Error("exception occured in Peldavex : ", ex);
            }
            return result;
        }

        public static string[] GetValueNames(RegistryKey baseKeyName, string subKeyName)
        {
            string[] valueNames = new string[] { };
            try
            {
                RegistryKey subKey = baseKeyName.OpenSubKey(subKeyName);
                if (subKey != null)
                {
                    valueNames = subKey.GetValueNames();
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(RegistryHelper)).Error("exception occured in Peldavex : ", ex);
            }

            return valueNames;
        }

        public static string[] GetSubKeySortValueNames(RegistryKey baseKeyName, string subKeyName)
        {
           List< string> names = new List< string>();
            try
            {
                RegistryKey subKey = baseKeyName.OpenSubKey(subKeyName);
                string[] valueNames = new string[] { };
                // When the subkey is missing valueNames stays empty, so the loop below never
                // touches the null subKey.
                if (subKey != null)
                {
                    valueNames = subKey.GetValueNames();
                }

               
                Dictionary<string,string> valueKeyPair = new Dictionary<string,string>();
                foreach (  string val in valueNames)
                {
                    object value=subKey.GetValue(val);
                    // If GetValue returns null here ToString throws; the catch then returns an
                    // empty array, because names is only filled after sorting.
                    valueKeyPair.Add(val, value.ToString());
                }

                List<string> keys = valueKeyPair.Keys.ToList();
                // Names are ordered by the text of their data, not by name, with culture-sensitive
                // comparison; e.g. a="2" and b="10" sort as b, a because "10" precedes "2" as
                // text.
                keys.Sort((a, b) => string.Compare(valueKeyPair[a], valueKeyPair[b]));
                foreach (string key in keys)
                {
                    names.Add(key);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(RegistryHelper)).Error("exception occured in Peldavex : ", ex);
            }
            return names.ToArray();
        }

        public static void WriteValue<T>(RegistryKey baseKeyName, string subKeyName, string keyName, T value)
        {
            try
            {
                // CreateSubKey opens the path for writing and creates any missing levels first, so
                // the write lands even when the key did not exist.
                RegistryKey subKey = baseKeyName.CreateSubKey(subKeyName);
                if (subKey != null)
                {
                    // SetValue picks the registry type from the runtime type of value, e.g. an int
                    // is stored as a DWORD and a string as a string value.
                    subKey.SetValue(keyName, value);
                }

            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(RegistryHelper)).Error("exception occured in Peldavex : ", ex);
            }
        }

        public static void RunRegFile(string regFile)
        {
            if (File.Exists(regFile))
            {
                Process process = new Process();
                // The -s switch makes regedit import without a confirmation prompt; the process is
                // not waited on, so the import may still be running when this returns, and a
                // missing file does nothing.
                process.StartInfo = new ProcessStartInfo()  { FileName = "regedit.exe", WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true, Arguments = string.Format("-s \"{0}\"", regFile) };
                process.Start();
            }
        }

        public static bool IsRegKeyExist(RegistryKey baseKeyName, string keyName)
        {
            bool retValue = true;
            try
            {

                // A read-only open is enough to test existence; an open that throws, such as one
                // denied access, is reported as false by the catch.
                if (baseKeyName.OpenSubKey(keyName) == null)
                {
                    retValue = false;
                }
            }
            catch (Exception ex)
            {
                retValue = false;
                Logger.GetLogger(typeof(RegistryHelper)).Error("exception occured in Peldavex : ", ex);

            }
            return retValue;
        }

    }
}
