/*
 * Reads and writes single key values in INI-style files through the Windows profile-string
 * functions, logging any exception instead of letting it propagate to the caller.
 */
using PeldaVex;
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace PeldaVex
{
    public class IniFIleParser
    {
        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public static void IniWriteValue(string Section, string Key, string Value, string Filepath)
        {
            try
            {
                WritePrivateProfileString(Section, Key, Value, Filepath);
            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(IniFIleParser)).Error("exception occured in Peldavex : ", ex);
            }
        }

        public static string IniReadValue(string Section, string Key, string Filepath)
        {
            try
            {
                StringBuilder temp = new StringBuilder(255);
                // Passing an empty default makes a missing section or key read back as an empty
                // string; the buffer holds 255 characters, so longer values come back cut to fit.
                int i = GetPrivateProfileString(Section, Key, "", temp, 255, Filepath);
                return temp.ToString();  
            }
            catch (Exception ex)
            {
                Logger.GetLogger(typeof(IniFIleParser)).Error("exception occured in Peldavex : ", ex);
            }
            // Reached only when the call threw; callers cannot tell that apart from a missing key,
            // since both give an empty string.
            return string.Empty;
        }
    }
}
