/*
 * Static helpers that return the per-user settings folder under roaming application data, creating
 * it on demand, and check for an exact command-line flag. They also return the program's own
 * directory and read properties from late-bound script objects through reflection, with failures
 * turned into default values.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Reflection;


namespace quickBooker
{
    class Util
    {
        public static string GetAppSettingPath()
        {
            // The trailing backslash lets callers append file or folder names directly, as the log
            // code does.
            string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), @"DEBooker\");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        public static bool CheckCommandLineOption( string opt )
        {
            // GetCommandLineArgs includes the program path at index 0. Matching is exact and
            // case-sensitive.
            foreach (string arg in System.Environment.GetCommandLineArgs())
            {
                if (arg == opt)
                    return true;
            }
            return false;
        }

        public static string JsObjectGetProperty(object jsObject, string propertyName, object[] args = null)
        {
            try
            {
                // Any failure returns an empty string. This includes a missing property, and a
                // null result whose ToString call throws.
                return jsObject.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, jsObject, args).ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }
        public static int JsObjectGetPropertyInt(object jsObject, string propertyName, object[] args)
        {
            int val = 0;
            try
            {
                // A failed read, or a value that is not a boxed int, leaves the result at 0.
                val = (int)jsObject.GetType().InvokeMember(propertyName, BindingFlags.GetProperty, null, jsObject, args);
            }
            catch (Exception)
            {
            }
            return val;
        }
        public static object[] JsObjectGetArray(object jsObject)
        {
            try
            {
                // Reads the "parameter" property as an array-like object: first its length, then
                // each element by its index as a string name. For example, length 2 reads "0" and
                // "1". An element that fails to read becomes an empty string, and any other
                // failure returns null.
                var parameterObject = jsObject.GetType().InvokeMember("parameter", BindingFlags.GetProperty, null, jsObject, null);
                int argsLength = JsObjectGetPropertyInt(parameterObject, "length", null);
                object[] args = new object[argsLength];
                for (int i = 0; i < args.Length; ++i)
                {
                    args[i] = JsObjectGetProperty(parameterObject, i.ToString(), null);
                }
                return args;
            }
            catch (Exception)
            {
            }
            return null;
        }

        public static string GetProgramDirPath()
        {
            // Returns the folder of the executing assembly's file, which can differ from the
            // working directory.
            return Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        }
    }
}
